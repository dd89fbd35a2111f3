/*
 * Holds one log record and formats it as a tab-separated level, location and message.
 */
namespace RadZen.Common.TemplateService.Processors
{
    public class LogEntry
    {
        public LogLevelEnum Level { get; set; }
        public TraversablePath Root { get; set; }
        public TraversablePath Path { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            // Root is included only when it is set, giving "Level, Root at Path, Message"; without
            // it, Path follows the level directly.
            if (Root != null)
            {
                return $"{Level}\t{Root} at {Path}\t{Message}";
            }
            else
            {
                return $"{Level}\t{Path}\t{Message}";
            }
        }
    }
}
