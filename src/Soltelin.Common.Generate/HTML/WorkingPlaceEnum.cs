namespace Soltelin.Common.Generate.HTML
{
    /// <summary>States of the HTMLParser's working stack.</summary>
    public enum WorkingPlaceEnum
    {
        /// <summary>
        /// Declared first, so atStart is default(WorkingPlaceEnum).
        /// </summary>
        atStart,
        inText,
        inTag,
        inCdata,
        inComment,
        inSingleQuotes,
        inDoubleQuotes,
        suspectedEndTag
    };
}
