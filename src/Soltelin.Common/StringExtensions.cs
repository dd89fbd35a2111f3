/*
 * Adds Splice, which returns a copy of a string with the length characters starting at start
 * replaced by another string.
 */
using System.Text;

namespace Soltelin.Common
{
    public static class StringExtensions
    {
        public static string Splice(this string source, int start, int length, string replacement)
        {
            var builder = new StringBuilder();

            builder.Append(source.Substring(0, start));
            builder.Append(replacement);
            builder.Append(source.Substring(start + length));

            return builder.ToString();
        }
    }
}
