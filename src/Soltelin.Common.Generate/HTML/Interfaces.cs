/*
 * Declares the shared HTML vocabulary: kinds of markup match, a read-only text value contract, and
 * the quote styles used around values.
 */
using System.Net.Http;

namespace Soltelin.Common.Generate.HTML
{
    public enum MatchKindEnum
    {
        none,
        openingTag,
        closingTag,
        selfClosingTag,
        text,
        xmlDeclaration,
        htmlDeclaration,
        cdata,
        xmlComment
    };

    public interface IHTMLText
    {
        string Value { get; }
    }

    public enum QuoteStyleEnum
    {
        singleQuote,
        doubleQuote,
        none
    };
}
