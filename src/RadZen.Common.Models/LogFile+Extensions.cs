/*
 * Carries only a log file's name as one string.
 */
namespace RadZen.Common.Models
{
    public class LogFileModel
    {
        public string Filename { get; set; }
    }
}
