/*
 * Checks that Parser.Parse turns an expression string into a tree whose Result evaluates it
 * against a variable dictionary. It also checks that incomplete input fails at parse time.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using Soltelin.Common.Generate.Evaluator;
using Xunit;

namespace Soltelin.Common.Generate.Tests
{
    public class EvaluatorTests
    {
        /// <summary>
        /// n is an int and s is the string "3"; "s == 3" being true shows that comparison converts
        /// between them. item is a JSON object reached by member access, and "missing" is left
        /// undefined on purpose.
        /// </summary>
        private static readonly IDictionary<string, object> Variables = new Dictionary<string, object>
        {
            ["n"] = 3, ["s"] = "3", ["name"] = "abc", ["flag"] = true, ["item"] = JObject.Parse("{\"n\":5}"), ["fullName"] = "Jane Doe"
        };

        /// <summary>
        /// Worked rows: "2 * 3 / 4" gives 6 / 4 = 1, so integer operands divide as integers, left
        /// to right. "1 + 7 % 4" gives 1 + 3 = 4. "!missing" is True, so an undefined name counts
        /// as false. "IN" matches case-insensitively.
        /// </summary>
        [Theory]
        [InlineData("1 + 2", "3")]
        [InlineData("2 + 3 * 4", "14")]
        [InlineData("(2 + 3) * 4", "20")]
        [InlineData("12 / 4", "3")]
        [InlineData("10 - 2 + 3", "11")]
        [InlineData("2 * 3 / 4", "1")]
        [InlineData("7 % 4", "3")]
        [InlineData("1 + 7 % 4", "4")]
        [InlineData("1.5 + 1", "2.5")]
        [InlineData("1 < 2", "True")]
        [InlineData("2 >= 3", "False")]
        [InlineData("2 <= 2", "True")]
        [InlineData("1 + 1 == 2", "True")]
        [InlineData("1 != 2", "True")]
        [InlineData("true && false", "False")]
        [InlineData("false || true", "True")]
        [InlineData("1 < 2 && 3 > 2", "True")]
        [InlineData("!flag", "False")]
        [InlineData("!missing", "True")]
        [InlineData("missing == 1", "False")]
        [InlineData("n", "3")]
        [InlineData("s == 3", "True")]
        [InlineData("item.n > 4", "True")]
        [InlineData("name == 'abc'", "True")]
        [InlineData("fullName == 'Jane Doe'", "True")]
        [InlineData("n in [1, 3]", "True")]
        [InlineData("n IN [1, 2]", "False")]
        public void Parse_EvaluatesExpression(string expression, string expected)
        {
            // Invariant culture keeps "2.5" with a dot. Booleans print as "True" or "False".
            Assert.Equal(expected, Convert.ToString(Parser.Parse(expression).Result(Variables), CultureInfo.InvariantCulture));
        }

        [Theory]
        [InlineData("1 +")]
        [InlineData("1 2")]
        public void Parse_RejectsIncompleteExpression(string expression)
        {
            // "1 +" lacks a right operand, and "1 2" lacks an operator between its operands. Both
            // throw while parsing, before anything is evaluated.
            Assert.Throws<Parser.ParserException>(() => Parser.Parse(expression));
        }
    }
}
