namespace Soltelin.Common.Generate.Processors
{
    public enum LogLevelEnum
    {
        none,
        info,
        warn,
        debug,
        error
    }
}
