/*
 * Sets a default timezone plus .NET custom date format strings for display and for CSV output.
 */
namespace Soltelin.Common.Services.OptionModels
{
    public class DateTimeFormattingOptions
    {
        public string DefaultTimezone { get; set; } = "UTC";
        public string DefaultFormat { get; set; } = "dddd d MMMM yyyy h:mm tt '(GMT'zzz')'";
        public string DefaultCsvFormat { get; set; } = "yyyy-MM-dd HH:mm";
    }
}
