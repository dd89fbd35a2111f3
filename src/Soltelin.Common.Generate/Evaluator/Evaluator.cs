/*
 * Turns an expression string into a tree of EvaluationFunction nodes that can be evaluated against
 * a dictionary of variables. Parser.Tokenize splits the text into operator, quote, bracket and
 * word tokens. Parser.Parse then walks those tokens and turns literals, variable names, quoted
 * strings, bracketed arrays and parenthesised groups into leaf nodes, while operators become
 * placeholders. It then folds the placeholders into operator nodes one precedence level at a time
 * until a single root remains. Calling Result on the root passes the variables dictionary down to
 * child nodes; VariableFunction reads from it and literal nodes ignore it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Soltelin.Common.Generate.Evaluator
{
    /* Evaluation function building blocks */

    public class LessThanFunction : EvaluationFunction
    {
        private EvaluationFunction left;
        private EvaluationFunction right;

        public LessThanFunction(EvaluationFunction left, EvaluationFunction right)
        {
            this.left = left;
            this.right = right;
        }

        public override object Result(IDictionary<string, object> variables)
        {
            // The comparison itself is the lambda; fetching and preparing the two operand values
            // from the variables is left to CoerceFunctions.
            return CoerceFunctions(variables, left, right, (left, right) =>
            {
                return left < right;
            });
        }
    }

    public class LessThanOrEqualToFunction : EvaluationFunction
    {
        private EvaluationFunction left;
        private EvaluationFunction right;

        public LessThanOrEqualToFunction(EvaluationFunction left, EvaluationFunction right)
        {
            this.left = left;
            this.right = right;
        }

        public override object Result(IDictionary<string, object> variables)
        {
            return CoerceFunctions(variables, left, right, (left, right) =>
            {
                return left <= right;
            });
        }
    }

    public class InFunction : EvaluationFunction
    {
        private EvaluationFunction left;
        private EvaluationFunction right;

        public InFunction(EvaluationFunction left, EvaluationFunction right)
        {
            this.left = left;
            this.right = right;
        }

        public override object Result(IDictionary<string, object> variables)
        {
            // The shape check runs before anything is evaluated, so a literal or variable on the
            // right fails at evaluation time with a plain Exception rather than a ParserException.
            if (!(right is ArrayFunction))
            {
                throw new Exception("The IN evaluator must provide an array value on the right");
            };

            return CoerceFunctions(variables, left, right, (left, right) =>
            {
                // Linear scan that stops at the first element equal to the left value; an empty
                // array yields false.
                foreach (var destValue in right)
                {
                    if (destValue == left)
                    {
                        return true;
                    }
                }

                return false;
            });
        }
    }

    public class VariableFunction : EvaluationFunction
    {
        public string name;

        public VariableFunction(string name)
        {
            this.name = name;
        }

        public override object Result(IDictionary<string, object> variables)
        {
            // The name is looked up through DottedFieldMapper, so dotted names are resolved by
            // that helper rather than by direct dictionary indexing.
            var returnValue = DottedFieldMapper.Get(name, variables);

            // Json.NET scalar tokens are unwrapped to their underlying CLR value so operators
            // compare plain numbers, strings or booleans instead of JValue wrappers.
            if (returnValue is JValue valueToken)
            {
                returnValue = valueToken.Value;
            }

            return returnValue;
        }
    }

    public class IntFunction : EvaluationFunction
    {
        private int value;

        public IntFunction(string value)
        {
            // The parser only sends digit-only text here, but a long run such as 99999999999 still
            // throws OverflowException from int.Parse.
            this.value = int.Parse(value);
        }

        public override object Result(IDictionary<string, object> variables)
        {
            return value;
        }
    }

    public class DecimalFunction : EvaluationFunction
    {
        private decimal value;

        public DecimalFunction(string value)
        {
            // Invariant culture keeps '.' as the decimal separator whatever the machine's locale,
            // so "1.5" parses the same everywhere.
            this.value = decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        public override object Result(IDictionary<string, object> variables)
        {
            return value;
        }
    }

    public class BooleanFunction : EvaluationFunction
    {
        private bool value;

        public BooleanFunction(string value)
        {
            // bool.Parse ignores case, matching the case-insensitive boolean regex, so "TRUE" and
            // "false" are both accepted.
            this.value = bool.Parse(value);
        }

        public override object Result(IDictionary<string, object> variables)
        {
            return value;
        }
    }

    public class StringFunction : EvaluationFunction
    {
        private string value;

        public StringFunction(string value)
        {
            // Undoes the escapes that the tokenizer keeps as separate backslash tokens: \" becomes
            // a quote, then \\ becomes one backslash.
            this.value = value.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        public override object Result(IDictionary<string, object> variables)
        {
            return value;
        }
    }

    public class ArrayFunction : EvaluationFunction
    {
        public ICollection<EvaluationFunction> elements;

        public ArrayFunction(ICollection<EvaluationFunction> elements)
        {
            this.elements = elements;
        }

        public override object Result(IDictionary<string, object> variables)
        {
            // Each element is evaluated in order against the same variables and the results are
            // copied into a fresh object array on every call.
            return elements.Select(element => element.Result(variables)).ToArray();
        }
    }

    /* Create evaluation function tree from tokenized array */

    public class Parser
    {
        // Tokenize text into terminus clauses, strings, parenthesis, etc.
        static string[] candidateTokens = new string[] {
            "\\", "'", "\"", "!=", "!", "&&", "||", "==", "(", ")", "[", ",", "]", "+", "-", "*", "/", "%", "<", ">", "<=", ">=", "IN", "in"
         };

        /// <summary>
        /// When a word being built ends in one of these characters, the character is split off as
        /// its own token, so "a)" yields "a" and ")".
        /// </summary>
        static string[] boundarySubsetTokens = new string[] { ")", "]", "'", "\"", "," };

        /// <summary>
        /// These operators are only cut when followed by a space or the end of input, so words such
        /// as "index" or "inner" stay whole.
        /// </summary>
        static string[] mustBeBoundedTokens = new string[] { "in", "IN" };

        /// <summary>
        /// Builds tokens one character at a time in currentToken. Spaces and tabs end a token
        /// unless a quote is open. A prefix that equals a known operator is emitted unless the next
        /// character extends it to a longer operator or it is a bounded word. Operators are only
        /// recognised at the start of a token, so "a&lt;=5" stays one token while "a &lt;= 5" gives
        /// "a", "&lt;=", "5".
        /// </summary>
        public static ICollection<string> Tokenize(string expression)
        {
            List<string> tokens = new List<string>();
            var currentToken = "";

            for (var x = 0; x < expression.Length; x++)
            {
                var current = expression[x];

                // InsideString rescans the tokens emitted so far, so whitespace between an opening
                // and closing quote is kept as part of the string text.
                if ((current == ' ' || current == '\t') && !InsideString(tokens))
                {
                    if (!string.IsNullOrWhiteSpace(currentToken))
                    {
                        tokens.Add(currentToken);
                    }

                    currentToken = "";
                    continue;
                }

                // Check for candidate token. It must match one of our known tokens and have appropriate delimiters

                currentToken += current;

                // Worked case for "<= ": after '<' the token "<" matches and the lookahead "<="
                // also matches, so it is held; after '=' the lookahead "<= " matches nothing and
                // "<=" is emitted.
                if (candidateTokens.Contains(currentToken))
                {
                    // token matches. Look ahead to see if it continues and doesn't match a known token
                    // and then check delimiters and special cases for inclusion.

                    var includeToken = false;

                    // At the last character there is no lookahead, so a matching token is always
                    // emitted; "in" at the very end of the text is therefore split off.
                    if (expression.Length > x + 1)
                    {
                        var next = expression[x + 1];
                        var candidateToken = currentToken + next;

                        // First test just ahead of the current token to see if we have a direct match with another known token.
                        // If we do, we know we have a multi-character token and we should continue lookahead.

                        includeToken = candidateTokens.Contains(candidateToken);

                        /* Next if no known token we test whether the current token must be enclosed in characters or spaces
                         * So, the test returns true (and signals we should continue to lookahead) if either conditions are met:
                         * - a multi-character token is not found, but the current token must be bounded (e.g. 'in')
                         * - OR the current token matches the boundary requirement.
                         */
                        if (!includeToken)
                        {
                            // Keeps building when "in" or "IN" is followed by anything but a
                            // space, so "index" is not cut after "in"; a tab after "in" also keeps
                            // it building.
                            includeToken = mustBeBoundedTokens.Contains(currentToken) && next != ' ';
                        }
                    };

                    // A backslash is a candidate on its own, so each escape character becomes a
                    // separate token ahead of the character it escapes.
                    if (!includeToken)
                    {
                        if (!string.IsNullOrWhiteSpace(currentToken))
                        {
                            tokens.Add(currentToken);
                        }

                        currentToken = "";
                    }
                }
                else
                {
                    // - Test if current token has subsets of boundary tokens that should be added as their own tokens

                    foreach (var token in boundarySubsetTokens)
                    {
                        // Only the first boundary character found is split off; the checks run in
                        // the array's order.
                        if (currentToken.EndsWith(token))
                        {
                            // Being greedy and checking one token character to see if we match for sub-tokens
                            // Remove found subset as a new token

                            currentToken = currentToken.Substring(0, currentToken.Length - token.Length);

                            if (!string.IsNullOrWhiteSpace(currentToken))
                            {
                                tokens.Add(currentToken);
                            }

                            // Add the boundary subset found

                            tokens.Add(token);

                            // Reset for next token

                            currentToken = "";

                            break;
                        }
                    }
                }
            }

            // Whatever is still being built when the text ends becomes the last token, which may
            // be an unterminated word or number.
            if (!string.IsNullOrEmpty(currentToken))
            {
                tokens.Add(currentToken);
            }

            return tokens;
        }

        /// <summary>
        /// Walks the tokens from the start, opening on a single or double quote and closing only on
        /// the same quote not directly preceded by a backslash token; a single quote inside a
        /// double-quoted string does not close it.
        /// </summary>
        private static bool InsideString(List<string> tokens)
        {
            string bound = null;

            for (var i = 0; i < tokens.Count; i++)
            {
                if (bound == null)
                {
                    if (tokens[i] == "\"" || tokens[i] == "'") bound = tokens[i];
                }
                else if (tokens[i] == bound && tokens[i - 1] != "\\")
                {
                    bound = null;
                }
            }

            return bound != null;
        }

        public class ParserException : Exception
        {
            public ParserException(string message) : base(message)
            {

            }
        }

        // Match all checks ints
        static Regex intRegex = new Regex(@"^[0-9]+$", RegexOptions.Compiled);

        // Match all checks decimals
        static Regex decimalRegex = new Regex(@"^[0-9]+\.[0-9]+$", RegexOptions.Compiled);

        // Match all checks booleans
        static Regex booleanRegex = new Regex(@"^(true|false)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Starter function to build the evaluation tree
        public static EvaluationFunction Parse(string expression)
        {
            // The token list is handed over as an enumerable because the recursive overload
            // consumes it by re-wrapping it in Skip calls.
            return Parse(Tokenize(expression).AsEnumerable());
        }

        // Overloaded function recursively called to create evaluation tree
        public static EvaluationFunction Parse(IEnumerable<string> expression, IList<EvaluationFunction> functions = null)
        {
            // The optional list lets a caller pass in nodes that are already built; the top-level
            // call starts with an empty one.
            if (functions == null)
            {
                functions = new List<EvaluationFunction>();
            }

            // Each branch must advance expression past what it consumed, otherwise this loop would
            // see the same first token again.
            while (expression.Any()) // still have tokens in the expression
            {
                var token = expression.First();

                if (token == "(") // subgroup within the expression. Use recursion to process.
                {
                    // depth is captured by the TakeWhile lambda and counts nesting, so "( a + ( b
                    // ) )" stops at the outer closing bracket rather than the first one.
                    int depth = 0;

                    // The sequence is lazy and depth ends at zero after a full pass, so
                    // enumerating it again for Count restarts cleanly.
                    var sub = expression.TakeWhile(element =>
                    {
                        if (element == "(") depth++;
                        if (element == ")") depth--;
                        return depth != 0;
                    });

                    // The first element of sub is the opening bracket and the matching closing
                    // bracket is excluded by TakeWhile, so only the inner tokens are passed on.
                    functions.Add(new InsideFunction(sub.Skip(1).ToList()));

                    // The extra one drops the matching closing bracket that TakeWhile stopped on.
                    expression = expression.Skip(sub.Count() + 1);
                }
                else if (token == "[") // array definition. Use recursion to process
                {
                    var elements = new List<EvaluationFunction>();

                    expression = expression.Skip(1);

                    // Loops until the closing bracket; an array with no closing bracket runs out
                    // of tokens and First throws InvalidOperationException.
                    while (expression.First() != "]")
                    {
                        if (expression.First() != ",")
                        {
                            // Each element is the run of tokens up to the next comma or closing
                            // bracket, so elements can themselves be expressions such as "a + 1".
                            var sub = expression.TakeWhile(e => e != "," && e != "]");
                            var count = sub.Count();

                            elements.Add(Parse(sub));

                            expression = expression.Skip(count);
                        }

                        if (expression.First() == ",")
                        {
                            expression = expression.Skip(1);
                        }
                    }

                    functions.Add(new ArrayFunction(elements));

                    expression = expression.Skip(1);
                }
                else if (token == "\"" || token == "'") // string literal
                {
                    var quoteToken = token;
                    // Starts true so the opening quote, still the first token, is consumed as
                    // content instead of ending the loop; Skip(1) below then drops it from the
                    // text.
                    var isCurrentCharacterEscape = true; // As if

                    var stringTokens = new List<String>();

                    // A quote token ends the literal only when the previous token was not a
                    // backslash, so the escaped quote in 'it\'s' stays inside the string.
                    while (isCurrentCharacterEscape || expression.First() != quoteToken)
                    {
                        isCurrentCharacterEscape = expression.First() == "\\";
                        stringTokens.Add(expression.First());

                        expression = expression.Skip(1);
                    }

                    // The remaining tokens are joined back together without separators, so any
                    // spaces are already part of the joined tokens.
                    functions.Add(new StringFunction(string.Join("", stringTokens.Skip(1))));

                    // Skips the closing quote that stopped the loop.
                    expression = expression.Skip(1);
                }
                else
                {
                    // Operators become placeholders first, so "in" and "IN" are never read as
                    // variable names, and a leading "-" is an operator rather than part of a
                    // number.
                    if (candidateTokens.Contains(token))
                    {
                        functions.Add(new PlaceholderFunction(token));
                    }
                    else if (intRegex.IsMatch(token))
                    {
                        // Digits only: a sign is a separate operator token, so "-5" reaches the
                        // reducer as "-" followed by 5 and fails with no left expression.
                        functions.Add(new IntFunction(token));
                    }
                    else if (decimalRegex.IsMatch(token))
                    {
                        // Requires digits on both sides of the dot, so ".5" and "5." fall through
                        // to the variable case.
                        functions.Add(new DecimalFunction(token));
                    }
                    else if (booleanRegex.IsMatch(token))
                    {
                        functions.Add(new BooleanFunction(token));
                    }
                    else
                    {
                        // Any other word is taken as a variable name, including misspelled
                        // operators or words glued to an operator such as "a<=5".
                        functions.Add(new VariableFunction(token));
                    }

                    expression = expression.Skip(1);
                }
            }

            // order of operations

            // Handle divide and multiply, left to right
            ReduceTupple("/", functions, (left, right) => new DivideFunction(left, right), "*", (left, right) => new MultiplyFunction(left, right));

            // Handle modulus
            ReduceTupple("%", functions, (left, right) => new ModulusFunction(left, right));

            // Handle add and subtract, left to right
            ReduceTupple("+", functions, (left, right) => new AddFunction(left, right), "-", (left, right) => new SubtractFunction(left, right));


            // Handle less than - yields bool
            ReduceTupple("<", functions, (left, right) => new LessThanFunction(left, right));

            // Handle greater than - yields bool
            ReduceTupple(">", functions, (left, right) => new GreaterThanFunction(left, right));

            // Handle less than or equal to - yields bool
            ReduceTupple("<=", functions, (left, right) => new LessThanOrEqualToFunction(left, right));

            // Handle greater than or equal to - yields bool
            ReduceTupple(">=", functions, (left, right) => new GreaterThanOrEqualToFunction(left, right));


            // Handle equal to - yields bool
            ReduceTupple("==", functions, (left, right) => new EqualsFunction(left, right));

            // Handle not - yields bool
            ReduceRight("!", functions, right => new NotFunction(right));

            // Handle not equal to - yields bool

            ReduceTupple("!=", functions, (left, right) => new NotEqualsFunction(left, right));

            // Handle in - yields bool
            ReduceTupple("IN", functions, (left, right) => new InFunction(left, right));
            ReduceTupple("in", functions, (left, right) => new InFunction(left, right));

            // Handle logical and - yields bool
            ReduceTupple("&&", functions, (left, right) => new AndFunction(left, right));

            // Handle logical or - yields bool
            ReduceTupple("||", functions, (left, right) => new OrFunction(left, right));

            // An empty expression leaves no functions and adjacent operands with no operator leave
            // several, so both raise this error.
            if (functions.Count != 1)
            {
                throw new ParserException("Evaluation did not result in a single function clause.  Did you use valid operators in the expression?");
            }

            return functions.First();
        }

        /// <summary>
        /// Scans left to right for placeholders whose text matches token or alternateToken and
        /// replaces each placeholder and its two neighbours with one node. Two tokens in one pass
        /// give them equal precedence: "8 / 2 * 2" becomes Multiply(Divide(8, 2), 2).
        /// </summary>
        static void ReduceTupple(string token, IList<EvaluationFunction> functions, Func<EvaluationFunction, EvaluationFunction, EvaluationFunction> create, string alternateToken = null, Func<EvaluationFunction, EvaluationFunction, EvaluationFunction> createAlternate = null)
        {
            for (var x = 0; x < functions.Count; x++)
            {
                if (functions[x] is PlaceholderFunction placeholder)
                {
                    var op = placeholder.Result(null).ToString();

                    if (op == token || op == alternateToken)
                    {
                        // An operator at the start of the list has nothing to its left, which is
                        // how a leading minus sign ends up here.
                        if (x < 1)
                        {
                            throw new ParserException("Tupple " + op + " has no left expression.");
                        }

                        if (x >= functions.Count - 1)
                        {
                            throw new ParserException("Tupple " + op + " has no right expression");
                        }

                        EvaluationFunction left = functions[x - 1];
                        EvaluationFunction right = functions[x + 1];

                        // The alternate factory is used only when the match was on alternateToken;
                        // with no alternate given, only token can match.
                        functions[x] = (op == token ? create : createAlternate)(left, right);

                        // The right neighbour is removed first so that removing at x - 1 still
                        // hits the left neighbour's original index.
                        functions.RemoveAt(x + 1);
                        functions.RemoveAt(x - 1);

                        // The new node now sits at x - 1; stepping back makes the loop's increment
                        // land on the element just after it, so chains of the same operator keep
                        // reducing left to right.
                        x--;
                    }
                }
            }
        }

        /// <summary>
        /// Unary form of ReduceTupple: only the right neighbour is taken, so no left operand is
        /// required.
        /// </summary>
        static void ReduceRight(string token, IList<EvaluationFunction> functions, Func<EvaluationFunction, EvaluationFunction> create)
        {
            for (var x = 0; x < functions.Count; x++)
            {
                if (functions[x] is PlaceholderFunction placeholder)
                {
                    if (placeholder.Result(null).ToString() == token)
                    {
                        if (x >= functions.Count - 1)
                        {
                            throw new ParserException("Tupple " + token + " has no right expression");
                        }

                        EvaluationFunction right = functions[x + 1];

                        // The placeholder's slot is reused for the new node, keeping its position
                        // relative to the surrounding operands.
                        functions[x] = create(right);

                        // No step back is needed because the list only shrinks after x; the next
                        // iteration continues with the element after the new node.
                        functions.RemoveAt(x + 1);
                    }
                }
            }
        }
    }
}
