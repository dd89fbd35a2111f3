// Stand-in for fo-dicom 4 (not served): pluggable logging; the application sets an implementation.
namespace Dicom.Log
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal,
    }

    public abstract class Logger
    {
        public abstract void Log(LogLevel level, string msg, params object[] args);

        public void Debug(string msg, params object[] args) => Log(LogLevel.Debug, msg, args);

        public void Info(string msg, params object[] args) => Log(LogLevel.Info, msg, args);

        public void Warn(string msg, params object[] args) => Log(LogLevel.Warning, msg, args);

        public void Error(string msg, params object[] args) => Log(LogLevel.Error, msg, args);

        public void Fatal(string msg, params object[] args) => Log(LogLevel.Fatal, msg, args);
    }

    public abstract class LogManager
    {
        private static LogManager implementation = NullLogManager.Instance;

        public static void SetImplementation(LogManager impl) => implementation = impl ?? NullLogManager.Instance;

        public static Logger GetLogger(string name) => implementation.GetLoggerImpl(name);

        protected abstract Logger GetLoggerImpl(string name);
    }

    public sealed class NullLogManager : LogManager
    {
        public static readonly NullLogManager Instance = new NullLogManager();

        protected override Logger GetLoggerImpl(string name) => NullLogger.Instance;

        private sealed class NullLogger : Logger
        {
            public static readonly NullLogger Instance = new NullLogger();

            public override void Log(LogLevel level, string msg, params object[] args)
            {
            }
        }
    }
}
