/*
 * Parses an HTML string into a tree under a single root element, and can render and search that
 * tree. Parse asks HTMLParser for one token at a time from the front of a StringBuilder. Rematch
 * removes the previous token's length and counts its newlines for error messages, so each token
 * must be passed to Rematch exactly once before the next one is read. Declarations, text and
 * comments before the first tag are handled first. After that, a stack of open elements places
 * each node under the innermost open element until the root closes. Attributes are split out of
 * each tag with three regexes, and Find walks the finished tree depth-first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Soltelin.Common.Generate.HTML
{
    /// <summary>
    /// An HTML document.
    /// </summary>
    public class HTMLDocument
    {
        /// <summary>
        /// Set by Parse to the first element found; every later element is added somewhere below
        /// it.
        /// </summary>
        private HTMLElement root;
        /// <summary>
        /// Running count of newlines consumed so far by Rematch, used only in exception messages.
        /// </summary>
        int line;

        private IList<HTMLDeclaration> declarations = new List<HTMLDeclaration>();

        /// <summary>
        /// Tag names, compared in lowercase, that are never pushed onto the parse stack and are
        /// rendered without children or a closing tag.
        /// </summary>
        private static HashSet<string> singletons = new HashSet<string>(new string[] {
                "br",
                "hr",
                "col",
                "command",
        "embed",
        "hr",
        "img",
        "input",
        "keygen",
        "link",
        "meta",
        "param",
        "source",
        "track",
        "wbr"
        });


        /// <summary>
        /// Tags whose body is captured as raw text up to the matching closing tag instead of being
        /// tokenized, so a "&lt;" inside a script does not start a new element.
        /// </summary>
        private static HashSet<string> verbatims = new HashSet<string>(new string[] { "script", "style", "textarea" });

        public HTMLDocument()
        {
        }

        public HTMLDocument(IEnumerable<HTMLElement> elements)
        {
            // SingleOrDefault gives a null root for an empty sequence and throws when more than
            // one element is passed.
            root = elements.SingleOrDefault();
        }

        public HTMLDocument(HTMLElement element)
        {
            this.root = element;
        }

        public IList<HTMLDeclaration> Declarations => this.declarations;

        /// <summary>
        /// The root element contained within the everything.
        /// </summary>
        public HTMLElement Root => this.root;


        /// <summary>
        /// Parse out a HTML document.
        /// </summary>
        public static HTMLDocument Parse(string html)
        {
            var document = new HTMLDocument();

            var builder = new StringBuilder(html);

            // The first call passes null, so nothing is removed before tokenizing.
            var match = document.Rematch(builder, null);

            // A leading text token, such as whitespace before a declaration, is consumed here
            // without being stored.
            if (match != null && match.Kind == MatchKindEnum.text)
            {
                match = document.Rematch(builder, match);
            }

            // Only declarations are kept. Text and comments before the first tag are consumed and
            // dropped.
            while (match != null && (match.Kind == MatchKindEnum.htmlDeclaration ||
                match.Kind == MatchKindEnum.xmlDeclaration || match.Kind == MatchKindEnum.text || match.Kind == MatchKindEnum.xmlComment))
            {
                if (match.Kind == MatchKindEnum.htmlDeclaration || match.Kind == MatchKindEnum.xmlDeclaration)
                {
                    document.declarations.Add(new HTMLDeclaration(
                        match.Items[0], match.Items[1]));
                }

                match = document.Rematch(builder, match);
            }

            // A null stack means no tag has been seen yet. The loop ends when the input runs out
            // or when the stack empties again after the root closes, so anything after the root's
            // closing tag is not read.
            Stack<HTMLElement> elements = null;

            while (match != null && (elements == null || elements.Count > 0))
            {
                if (elements == null)
                {
                    elements = new Stack<HTMLElement>();

                    if (!new[] { MatchKindEnum.openingTag, MatchKindEnum.closingTag, MatchKindEnum.selfClosingTag }.Contains(match.Kind))
                    {
                        throw new Exception("Expected an opening tag but found something else!");
                    }
                }

                // CDATA, text and comments are always added to the innermost open element on the
                // stack.
                if (match.Kind == MatchKindEnum.cdata)
                {
                    var text = match.Items[0];

                    elements.Peek().Add(new HTMLCData(text));

                    match = document.Rematch(builder, match);
                }
                else if (match.Kind == MatchKindEnum.openingTag)
                {
                    string tag = match.Items[0];
                    string attributes = match.Items[1];

                    // Handle opening tag.
                    var singleton = singletons.Contains(tag.ToLower());

                    HTMLElement element = new HTMLElement(tag, singleton);

                    ProcessAttributes(attributes, element);

                    // The first element becomes the root; each later one becomes a child of the
                    // element on top of the stack.
                    if (document.root == null)
                    {
                        document.root = element;
                    }
                    else
                    {
                        elements.Peek().Add(element);
                    }

                    // Handle something verbatim.
                    if (verbatims.Contains(tag.ToLower()))
                    {
                        // At this point the builder still starts with the opening tag, because the
                        // opening match has not been passed to Rematch yet. The lazy group
                        // captures up to the first closing tag of the same name, so
                        // <script>a<b</script> yields one text child "a<b".
                        var expr = new Regex($@"^<{tag}.*?>(.*?)</{tag}\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

                        var matched = expr.Match(builder.ToString());

                        if (!matched.Success)
                        {
                            throw new Exception("Unable to find matching tag for verbatim [" + tag + "].");
                        }

                        HTMLText text = new HTMLText(matched.Groups[1].Value);

                        element.Add(text);
                        
                        // Removing the whole match drops the opening tag, body and closing tag
                        // together. Rematch then gets null so nothing is removed twice, and the
                        // element is never pushed because its closing tag is already gone.
                        builder.Remove(0, matched.Length);

                        match = document.Rematch(builder, null);
                    }
                    else
                    {
                        match = document.Rematch(builder, match);

                        if (!singleton)
                        {
                            // Only non-singleton opening tags are pushed, so later tokens nest
                            // inside them until their closing tag pops them.
                            elements.Push(element);
                        }
                        else if (match.Kind == MatchKindEnum.closingTag)
                        {
                            // If that was actually a closing tag call the next match.
                            if (match.Items[0].Equals(tag, StringComparison.CurrentCultureIgnoreCase))
                            {
                                match = document.Rematch(builder, match);
                            }
                        }
                    }
                }
                else if (match.Kind == MatchKindEnum.selfClosingTag)
                {
                    string tag = match.Items[0];
                    string attributes = match.Items[1];

                    // Handle opening tag.
                    var singleton = singletons.Contains(tag.ToLower());

                    // Self-closing tags are never pushed, whatever their name. The singleton flag
                    // only changes rendering, so <div/> is rendered back as <div></div>.
                    var element = new HTMLElement(tag, singleton);

                    ProcessAttributes(attributes, element);

                    if (document.root == null)
                    {
                        document.root = element;
                    }
                    else
                    {
                        elements.Peek().Add(element);
                    }

                    match = document.Rematch(builder, match);
                }
                else if (match.Kind == MatchKindEnum.closingTag)
                {
                    string tag = match.Items[0];

                    // A closing tag must name the innermost open element, compared
                    // case-insensitively under the current culture. For example, <a><b></a> throws
                    // at </a>.
                    if (elements.Peek().Name.Equals(tag, StringComparison.CurrentCultureIgnoreCase))
                    {
                        elements.Pop();

                        match = document.Rematch(builder, match);
                    }
                    else
                    {
                        throw new Exception($"Ending tag for <{tag}> was not expected near line {document.line}.");
                    }
                }
                else if (match.Kind == MatchKindEnum.text)
                {
                    string text = match.Items[0];

                    elements.Peek().Add(new HTMLText(text));

                    match = document.Rematch(builder, match);
                }
                else if (match.Kind == MatchKindEnum.xmlComment)
                {
                    string comment = match.Items[0];

                    elements.Peek().Add(new HTMLComment(comment));

                    match = document.Rematch(builder, match);
                }
                else
                {
                    // Any other token kind, such as a declaration after the first tag, stops
                    // parsing with an exception.
                    throw new Exception($"Tags in HTML document were unbalanced near {document.line}.");
                }
            }

            return document;
        }

        /// <summary>
        /// Matches one attribute at the front of the text, adds it, removes the matched length and
        /// repeats until no regex matches. Blank text adds nothing. For example, id='a' checked
        /// gives id with value a in single-quote style, then checked with an empty value.
        /// </summary>
        private static void ProcessAttributes(string attributes, HTMLElement element)
        {
            if (!string.IsNullOrWhiteSpace(attributes))
            {
                var attributeSegment = new StringBuilder(attributes);

                QuoteStyleEnum quoteStyle;

                // Get attribute.
                var attributeMatch = AttributeMatch(attributeSegment,out quoteStyle);

                while (attributeMatch.Success)
                {
                    string name = attributeMatch.Groups[1].Value;
                    string value = attributeMatch.Groups[2].Value;

                    element.AddAttribute(new HTMLAttribute(name, value, quoteStyle));

                    attributeSegment.Remove(0, attributeMatch.Length);
                    attributeMatch = AttributeMatch(attributeSegment, out quoteStyle);
                }
            }
        }

        /// <summary>
        /// Each pattern matches one attribute at the start of the text: a name without whitespace
        /// or "=", then an optional "=" and value, then whitespace or end of text. Because the
        /// value part is optional, a bare attribute also matches the first pattern.
        /// </summary>
        private static Regex attributeExpressionSingleQuotes = new Regex(@"^\s*?([^\s=]+?)[\s]*?(?:=[\s]*?['](.*?)[']){0,1}(?:\s|$)", RegexOptions.Compiled | RegexOptions.Singleline);
        private static Regex attributeExpressionDoubleQuotes = new Regex(@"^\s*?([^\s=]+?)[\s]*?(?:=[\s]*?[""](.*?)[""]){0,1}(?:\s|$)", RegexOptions.Compiled | RegexOptions.Singleline);
        private static Regex attributeExpressionNoQuotes = new Regex(@"^\s*?([^\s=]+?)[\s]*?(?:=[\s]*?([^\s]*?)){0,1}(?:\s|$)", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// The patterns are tried in the order single quotes, double quotes, unquoted, and
        /// quoteStyle reports which one succeeded. If all three fail, the failed unquoted match is
        /// returned, which ends the caller's loop. So width=10 fails the first two patterns and is
        /// read unquoted with value 10.
        /// </summary>
        public static Match AttributeMatch(StringBuilder attributeBuilder, out QuoteStyleEnum quoteStyle)
        {
            quoteStyle = QuoteStyleEnum.singleQuote;

            var singleQuotes = NextMatch(attributeBuilder, attributeExpressionSingleQuotes);

            if (singleQuotes.Success)
            {
                return singleQuotes;
            }

            quoteStyle = QuoteStyleEnum.doubleQuote;

            var doubleQuotes = NextMatch(attributeBuilder, attributeExpressionDoubleQuotes);

            if (doubleQuotes.Success)
            {
                return doubleQuotes;
            }

            quoteStyle = QuoteStyleEnum.none;

            return NextMatch(attributeBuilder, attributeExpressionNoQuotes);
        }

        /// <summary>
        /// Matches against a fresh string of the builder, so the ^ anchor always refers to its
        /// current front.
        /// </summary>
        public static Match NextMatch(StringBuilder builder, Regex expression)
        {
            return expression.Match(builder.ToString());
        }

        /// <summary>
        /// Removes the previous match's Length from the front of the builder and adds its newline
        /// count to line, then tokenizes what remains. Passing null tokenizes without removing
        /// anything. A match longer than the remaining text throws.
        /// </summary>
        public ParserMatch Rematch(StringBuilder builder, ParserMatch match)
        {
            if (match != null)
            {
                var lines = match.Content.ToString().Where(r => r == '\n').Count();
                this.line += lines;

                var length = match.Length;

                if (builder.Length < length)
                {
                    throw new Exception($"Not enough content to remove near line {this.line}.");
                }

                builder.Remove(0, length);
            }

            return HTMLParser.Parse(builder);
        }

        /// <summary>
        /// Each declaration goes on its own line, then a blank line, then the root's markup.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();

            foreach (var dec in this.declarations)
            {
                builder.AppendLine(dec.ToString());
            }

            if (Root != null)
            {
                builder.AppendLine();
                builder.AppendLine(Root.ToString());
            }

            return builder.ToString();
        }

        public IEnumerable<HTMLContainer> Descendants()
        {
            // The root comes first, followed by its descendants.
            var result = new List<HTMLContainer>() {
                this.root,
            };

            result.AddRange(this.root.Descendents());

            return result;
        }

        /// <summary>
        /// The names form a chain in which each one must be found at or below the element matched
        /// by the previous one, not necessarily as a direct child. For example, Find("html", "div")
        /// returns the first div in document order anywhere inside an html element.
        /// </summary>
        public HTMLElement Find(params string[] names)
        {
            return Recurse(this.Root, names.Select(r => new NodeCondition(r)));
        }

        public HTMLElement Find(params NodeCondition[] nodeConditions)
        {
            return Recurse(this.Root, nodeConditions);
        }

        /// <summary>
        /// An element name plus an optional predicate. A null predicate accepts any element with
        /// that name.
        /// </summary>
        public class NodeCondition
        {
            public NodeCondition(string name, Func<HTMLElement, bool> condition = null)
            {
                this.Name = name;
                this.Condition = condition;
            }

            public string Name { get; private set; }

            public Func<HTMLElement, bool> Condition { get; private set; }
        }

        /// <summary>
        /// Depth-first search in document order; the first hit is returned. Text, comments and
        /// other non-element nodes return null. A name match with more names left searches this
        /// element itself and its subtree for the rest. If that fails, the search goes on through
        /// the children with the full list. Only the last condition's predicate is evaluated.
        /// </summary>
        private HTMLElement Recurse(HTMLContainer container, IEnumerable<NodeCondition> names)
        {
            if (!(container is HTMLElement he))
            {
                return null;
            }

            if (he.Name.Equals(names.First().Name, StringComparison.CurrentCultureIgnoreCase))
            {
                if (names.Count() == 1 && (names.First().Condition == null || names.First().Condition.Invoke(he)))
                {
                    return he;
                }

                if (names.Count() > 1)
                {
                    var result = Recurse(he, names.Skip(1).ToArray());

                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            foreach (var c in he.Children)
            {
                var result = Recurse(c, names);

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }
    }
}
