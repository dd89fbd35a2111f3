using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Soltelin.Common.Generate.HTML
{
    /// <summary>
    /// One construct taken from the input. Content grows one char at a time, and Items splits it by
    /// Kind into a name and a remainder.
    /// </summary>
    public class ParserMatch
    {
        /// <summary>
        /// The kind of match this instance is
        /// </summary>
        public MatchKindEnum Kind { get; set; }

        /// <summary>
        /// The content from the input that makes up this match
        /// </summary>
        public StringBuilder Content { get; set; } = new StringBuilder();

        /// <summary>
        /// The length of the match
        /// </summary>
        public int Length
        {
            get { return Content.Length; }
        }

        /// <summary>
        /// Append a char to this instance
        /// </summary>
        /// <param name="c">Char to append</param>
        public void Append(char c)
        {
            Content.Append(c);
            // Any append clears the cached Items, so the next read parses the grown content again.
            items = null;
        }

        private List<string> items;
        /// <summary>
        /// Returns a collection of parts that make up 
        /// the different identifiable items in the parsed
        /// value.
        /// </summary>
        public List<string> Items
        {
            get
            {
                if (items != null)
                {
                    return items;
                }
                // Built once per content state and cached. Each Kind adds one or two entries. Kind
                // none matches no branch and gives an empty list.
                items = new List<string>();
                // There are 8 kinds of matched constructs:
                //
                // openingtag
                // closingtag
                // selfclosingtag
                // htmldeclaration
                // xmldeclaration
                // cdata
                // comment
                // text
                //
                // each showing different kinds of elements.
                // for parsable items, break it down into its elements.
                if (Kind == MatchKindEnum.text) // plain text, not parsable.
                {
                    items.Add(Content.ToString());
                }
                if (Kind == MatchKindEnum.htmlDeclaration) // <!NAME stuff>
                {
                    // html declarations are <!NAME values >
                    // parse out the name and the attributes and return that.
                    Regex regex = new Regex(@"^<!([^\s>]+)\s{0,1}(.*?)>$", RegexOptions.Singleline);
                    Match match = regex.Match(Content.ToString());
                    if (!match.Success)
                    {
                        // A mismatch means this Kind was set on content of another shape. It
                        // surfaces on the first read of Items, not when the match is built.
                        throw new System.Exception("HTML Declaration not in expected format, or matching algorithm issue.");
                    }
                    items.Add(match.Groups[1].Value);
                    items.Add(match.Groups[2].Value);
                }
                if (Kind == MatchKindEnum.xmlDeclaration) // <?NAME stuff?>
                {
                    // xml declarations are <?NAME values ?>
                    // parse out the name and the attributes and return that.
                    Regex regex = new Regex(@"^<[?]([^\s]+)\s{0,1}(.*?)[?]{0,1}>$", RegexOptions.Singleline);
                    Match match = regex.Match(Content.ToString());
                    if (!match.Success)
                    {
                        throw new System.Exception("XML Declaration not in expected format, or matching algorithm issue.");
                    }
                    items.Add(match.Groups[1].Value);
                    items.Add(match.Groups[2].Value);
                }
                if (Kind == MatchKindEnum.openingTag) // <NAME attributes>
                {
                    // opening tags are <NAME attribute="" attribute="">
                    // parse out the name and the attributes and return that.
                    Regex regex = new Regex(@"^<([^\s>]+)\s{0,1}(.*?)>$", RegexOptions.Singleline);
                    Match match = regex.Match(Content.ToString());
                    if (!match.Success)
                    {
                        throw new System.Exception("Opening Tag not in expected format, or matching algorithm issue.");
                    }
                    items.Add(match.Groups[1].Value);
                    items.Add(match.Groups[2].Value);
                }
                if (Kind == MatchKindEnum.closingTag)
                {
                    // closing tags are </NAME>
                    // parse out the name and return that.
                    Regex regex = new Regex(@"^</([^\s>]+?)\s*?>$", RegexOptions.Singleline);
                    Match match = regex.Match(Content.ToString());
                    if (!match.Success)
                    {
                        throw new System.Exception("Closing Tag not in expected format, or matching algorithm issue.");
                    }
                    items.Add(match.Groups[1].Value);
                }
                if (Kind == MatchKindEnum.selfClosingTag) // <NAME attributes />
                {
                    // self closing tags are <NAME attribute="" attribute="" />
                    // parse out the name and the attributes and return that.
                    Regex regex = new Regex(@"^<([^\s>]+)\s{0,1}(.*?)/>$", RegexOptions.Singleline);
                    Match match = regex.Match(Content.ToString());
                    if (!match.Success)
                    {
                        throw new System.Exception("Self Closing Tag not in expected format, or matching algorithm issue.");
                    }
                    items.Add(match.Groups[1].Value);
                    items.Add(match.Groups[2].Value);
                }
                if (Kind == MatchKindEnum.cdata)
                {
                    // Greedy with Singleline, so the body may span lines and may contain "]]>" as
                    // long as the whole content ends with "]]>".
                    Regex regex = new Regex(@"^<!\[CDATA\[(.*)\]\]>$", RegexOptions.Singleline);
                    Match match = regex.Match(Content.ToString());
                    if (!match.Success)
                    {
                        throw new System.Exception("CData tag not in expected format, or matching algorithm issue.");
                    }
                    items.Add(match.Groups[1].Value);
                }
                if (Kind == MatchKindEnum.xmlComment) // <!-- text -->
                {
                    // Greedy with Singleline, so a body with "--" or line breaks is kept whole up
                    // to the last "-->".
                    Regex regex = new Regex("^<!--(.*)-->$", RegexOptions.Singleline);
                    Match match = regex.Match(Content.ToString());
                    if (!match.Success)
                    {
                        throw new System.Exception("Comment tag not in expected format, or matching algorithm issue.");
                    }
                    items.Add(match.Groups[1].Value);
                }
                return items;
            }
        }
    }
}
