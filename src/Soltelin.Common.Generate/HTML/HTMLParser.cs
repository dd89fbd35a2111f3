/*
 * Reads one token from the start of an HTML string into a ParserMatch and leaves the input
 * unchanged. A stack of WorkingPlaceEnum states records whether the scan is in text, a tag,
 * quotes, a CDATA section, a comment or after a possible self-closing slash. At each character,
 * the first branch that matches the top state and that character decides the step. Each character
 * read is appended once, so the match's Length is the token's span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Soltelin.Common.Generate.HTML
{
    /// <summary>
    /// This class takes a string and returns a parsed
    /// match.
    /// </summary>
    public static class HTMLParser
    {
        /// <summary>
        /// Parse a value from the start
        /// </summary>
        /// <param name="html">The value to parse</param>
        /// <returns>The parsed match or null</returns>
        public static ParserMatch Parse(string html)
        {
            // A null string gives an empty StringBuilder, so it returns null like empty input.
            return Parse(new StringBuilder(html));
        }

        /// <summary>
        /// This method is the main job of parsing.
        /// The general idea is to build up a match
        /// by parsing from the start of the value.
        /// Each matched token has different rules for
        /// what key chars end a match.
        /// </summary>
        /// <param name="html">Value to parse</param>
        /// <returns>A parsed match</returns>
        public static ParserMatch Parse(StringBuilder html)
        {
            // Empty input yields null rather than an exception, which marks that nothing is left
            // to read.
            if (html.Length == 0)
            {
                return null;
            }
            Stack<WorkingPlaceEnum> workingStack = new Stack<WorkingPlaceEnum>();

            workingStack.Push(WorkingPlaceEnum.atStart);

            ParserMatch match = new ParserMatch();

            for (int index = 0; index < html.Length; index++)
            {
                char c = html[index];

                // The first character picks the path: anything other than '<' starts a text run,
                // and '<' starts a tag.
                if (workingStack.Peek() == WorkingPlaceEnum.atStart && c != '<')
                {
                    workingStack.Push(WorkingPlaceEnum.inText);
                    match.Append(c);
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inText && c != '<')
                {
                    match.Append(c);
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inText && c == '<')
                {
                    // The '<' is not appended, so the text token stops before it and the next call
                    // can read the tag.
                    match.Kind = MatchKindEnum.text;
                    return match;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.atStart && c == '<')
                {
                    workingStack.Push(WorkingPlaceEnum.inTag);
                    match.Append(c);
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inTag && match.Length == 1 && c == '?')
                {
                    // Reached only when just '<' has been read; '<?' marks an XML declaration and
                    // '<!' (below) an HTML declaration.
                    match.Kind = MatchKindEnum.xmlDeclaration;
                    match.Append(c);
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inTag && match.Length == 1 && c == '!')
                {
                    match.Kind = MatchKindEnum.htmlDeclaration;
                    match.Append(c);
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inTag && match.Kind == MatchKindEnum.htmlDeclaration && match.Content.ToString().StartsWith("<![CDATA[", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Once '<![CDATA[' (any case) has been read, the next character is appended
                    // and the scan enters the CDATA state, where only the terminator below is
                    // recognised.
                    workingStack.Push(WorkingPlaceEnum.inCdata);
                    match.Append(c);
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inCdata && c == '>' && match.Content.ToString().EndsWith("]]"))
                {
                    // Only a '>' right after ']]' ends the section, so a '>' inside it stays
                    // content: '<![CDATA[a>b]]>' is one token of 15 characters.
                    match.Kind = MatchKindEnum.cdata;
                    match.Append(c);
                    return match;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inTag && match.Kind == MatchKindEnum.htmlDeclaration && match.Content.ToString().StartsWith("<!--", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Likewise for '<!--': the comment lasts until '-->'.
                    workingStack.Push(WorkingPlaceEnum.inComment);
                    match.Append(c);
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inComment && c == '>' && match.Content.ToString().EndsWith("--"))
                {
                    match.Kind = MatchKindEnum.xmlComment;
                    match.Append(c);
                    return match;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inTag && c == '\'')
                {
                    // Inside quotes only the matching quote is recognised, so a '>' or '/' in a
                    // value, as in title="a>b", does not end the tag.
                    workingStack.Push(WorkingPlaceEnum.inSingleQuotes);
                    match.Append(c);
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inSingleQuotes && c == '\'')
                {
                    workingStack.Pop();
                    match.Append(c);
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inTag && c == '"')
                {
                    workingStack.Push(WorkingPlaceEnum.inDoubleQuotes);
                    match.Append(c);
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inDoubleQuotes && c == '"')
                {
                    workingStack.Pop();
                    match.Append(c);
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inTag && match.Length > 1 && c == '/')
                {
                    // Length above 1 keeps '</' out of this branch; a '/' later in the tag is only
                    // a possible self-closing mark until the next character is seen.
                    workingStack.Push(WorkingPlaceEnum.suspectedEndTag);
                    match.Append(c);
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.suspectedEndTag && c == '>')
                {
                    match.Kind = MatchKindEnum.selfClosingTag;
                    match.Append(c);
                    return match;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.suspectedEndTag)
                {
                    // not the end of the tag after all, handle this char as part of the tag
                    workingStack.Pop();
                    // Re-examine this character in the tag state; for '<a href=x/y>' the 'y' is
                    // read again and appended once.
                    index--;
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inTag && match.Length == 1 && c == '/')
                {
                    match.Kind = MatchKindEnum.closingTag;
                    match.Append(c);
                    continue;
                }
                else if (workingStack.Peek() == WorkingPlaceEnum.inTag && match.Length > 1 && c == '>')
                {
                    // Kinds set earlier, such as closing tag or declaration, are kept; an unmarked
                    // tag becomes an opening tag.
                    if (match.Kind == MatchKindEnum.none)
                    {
                        match.Kind = MatchKindEnum.openingTag;
                    }
                    match.Append(c);
                    return match;
                }
                else
                {
                    match.Append(c);
                    continue;
                }
            }
            // Input that ends mid-text is a complete text token, e.g. 'abc' gives text of length
            // 3.
            if (workingStack.Peek() == WorkingPlaceEnum.inText)
            {
                // it could have been that we were parsing text with out knowing it,
                // so return what we got.
                match.Kind = MatchKindEnum.text;
                return match;
            }
            // Any other end state, such as an unclosed tag, quote, CDATA section or comment,
            // throws with the characters read so far.
            throw new HTMLParserException("Malformed html near " + match.Content.ToString());
        }
    }
}
