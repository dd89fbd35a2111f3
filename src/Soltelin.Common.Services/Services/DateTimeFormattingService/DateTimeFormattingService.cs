/*
 * Formats UTC instants, given as ticks or as a nullable DateTime, in a named time zone, using the
 * caller's format, the configured default format or the configured CSV format. The convenience
 * overloads pass null or the CSV format into the two full methods. Those fall back to the default
 * format for a null or empty format, and to UTC for a null zone ID.
 */
namespace Soltelin.Common.Services.Services.DateTimeFormattingService
{
    using System;
    using Microsoft.Extensions.Options;
    using Soltelin.Common.Services.OptionModels;

    public class DateTimeFormattingService : IDateTimeFormattingService
    {
        private DateTimeFormattingOptions options;
        public DateTimeFormattingService(IOptions<DateTimeFormattingOptions> options)
        {
            this.options = options.Value;
        }

        public string FormatTicks(long ticks, string timezone)
        {
            return this.FormatTicks(null, ticks, timezone);
        }

        public string FormatTicksForCsv(long ticks, string timezone)
        {
            return this.FormatTicks(this.options.DefaultCsvFormat, ticks, timezone);
        }

        public string FormatTicks(string format, long ticks, string timezone)
        {
            string formatString = string.IsNullOrEmpty(format) ? this.options.DefaultFormat : format;
            // The zone ID is looked up on the host system, so IDs must match that system's list;
            // an unknown ID throws.
            TimeZoneInfo tzi = TimeZoneInfo.FindSystemTimeZoneById(timezone ?? "UTC");

            // Zero or negative ticks mean no value and give an empty string.
            if (ticks > 0)
            {
                return TimeZoneInfo.ConvertTimeFromUtc(new DateTime(ticks, DateTimeKind.Utc), tzi).ToString(formatString);
            }
            else
            {
                return string.Empty;
            }
        }

        public string FormatUtcDateTime(DateTime? value, string timezone)
        {
            return this.FormatUtcDateTime(null, value, timezone);
        }

        public string FormatUtcDateTimeForCsv(DateTime? value, string timezone)
        {
            return this.FormatUtcDateTime(this.options.DefaultCsvFormat, value, timezone);
        }

        public string FormatUtcDateTime(string format, DateTime? value, string timezone)
        {
            string formatString = string.IsNullOrEmpty(format) ? this.options.DefaultFormat : format;
            TimeZoneInfo tzi = TimeZoneInfo.FindSystemTimeZoneById(timezone ?? "UTC");

            if (value.HasValue)
            {
                // ConvertTimeFromUtc accepts UTC or unspecified-kind values; a value of Local kind
                // makes it throw.
                return TimeZoneInfo.ConvertTimeFromUtc(value.Value, tzi).ToString(formatString);
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
