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
    }

    /// <summary>The application's log factory; this stand-in writes no log of its own, so it only keeps the one set.</summary>
    public abstract class LogManager
    {
        public static LogManager Implementation { get; private set; }

        public static void SetImplementation(LogManager impl) => Implementation = impl;

        protected abstract Logger GetLoggerImpl(string name);
    }
}
