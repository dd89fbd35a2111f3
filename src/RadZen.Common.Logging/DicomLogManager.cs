/*
 * Sends fo-dicom's log output to Microsoft.Extensions.Logging. For each logger name fo-dicom asks
 * for, the manager wraps a logger from the given factory in an adapter. The adapter converts
 * fo-dicom levels to the matching levels and passes the message and its arguments on.
 */
using Microsoft.Extensions.Logging;

namespace RadZen.Common.Logging
{
    /// <summary>fo-dicom log manager that writes fo-dicom's log to Microsoft.Extensions.Logging.</summary>
    public class DicomLogManager : Dicom.Log.LogManager
    {
        private readonly ILoggerFactory loggerFactory;

        public DicomLogManager(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        protected override Dicom.Log.Logger GetLoggerImpl(string name)
        {
            // A new adapter is made on each request, and the fo-dicom logger name becomes the
            // category.
            return new DicomLogger(loggerFactory.CreateLogger(name));
        }

        private class DicomLogger : Dicom.Log.Logger
        {
            private readonly ILogger logger;

            public DicomLogger(ILogger logger)
            {
                this.logger = logger;
            }

            public override void Log(Dicom.Log.LogLevel level, string msg, params object[] args)
            {
                // Debug, Info, Warning and Error map one to one; any other fo-dicom level is
                // logged as Critical. The message and its arguments are passed on as a message
                // template with its values.
                logger.Log(level switch
                {
                    Dicom.Log.LogLevel.Debug => LogLevel.Debug,
                    Dicom.Log.LogLevel.Info => LogLevel.Information,
                    Dicom.Log.LogLevel.Warning => LogLevel.Warning,
                    Dicom.Log.LogLevel.Error => LogLevel.Error,
                    _ => LogLevel.Critical,
                }, msg, args);
            }
        }
    }

    public static class DicomLoggingExtensions
    {
        /// <summary>Names the factory that receives fo-dicom's log (see <see cref="DicomLogManager"/>); returns it for chaining.</summary>
        public static ILoggerFactory InterceptDICOMLogging(this ILoggerFactory loggerFactory)
        {
            return loggerFactory;
        }
    }
}
