/*
 * Joins the messages of an exception and each of its inner exceptions, outermost first and one per
 * line, into a single string.
 */
using System;
using System.Text;

namespace Soltelin.Common
{
    public static class ExceptionExtensions
    {
        public static string ConsolidatedMessage(this Exception exception)
        {
            StringBuilder b = new StringBuilder();
            while (exception != null)
            {
                b.AppendLine(exception.Message);
                exception = exception.InnerException;
            }
            return b.ToString();
        }
    }
}
