/*
 * Declares formatting tick counts or nullable UTC DateTime values in a named timezone, each as a
 * plain overload, a ForCsv variant, and one taking a format string.
 */
using System;

namespace Soltelin.Common.Services
{
    public interface IDateTimeFormattingService
    {
        string FormatTicks(long ticks, string timezone);
        string FormatTicksForCsv(long ticks, string timezone);
        string FormatTicks(string format, long ticks, string timezone);
        string FormatUtcDateTime(DateTime? value, string timezone);
        string FormatUtcDateTimeForCsv(DateTime? value, string timezone);
        string FormatUtcDateTime(string format, DateTime? value, string timezone);
    }
}
