/*
 * Checks that ApplicationProgramBase.LoggerFactory writes through the global Serilog logger and
 * keeps its per-source minimum levels. An Information line from an Npgsql category is dropped by
 * the Warning override, while one from another category is kept.
 */
using Microsoft.Extensions.Logging;
using RadZen.Common.StartUp;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace RadZen.ImageInterchange.App.Tests
{
    public class LoggingTests
    {
        private sealed class ListSink(List<LogEvent> events) : ILogEventSink
        {
            /// <summary>
            /// Events may be emitted from other threads, so the shared list is only touched under
            /// its own lock.
            /// </summary>
            public void Emit(LogEvent logEvent) { lock (events) events.Add(logEvent); }
        }

        [Fact]
        public void ProgramLoggerFactory_FollowsTheMinimumLevelOverrides()
        {
            var events = new List<LogEvent>();
            var previous = Log.Logger;
            Log.Logger = new LoggerConfiguration().MinimumLevel.Information().MinimumLevel.Override("Npgsql", LogEventLevel.Warning)
                .WriteTo.Sink(new ListSink(events)).CreateLogger();
            try
            {
                ApplicationProgramBase.LoggerFactory.CreateLogger("Npgsql.Command").LogInformation("SELECT 1");
                ApplicationProgramBase.LoggerFactory.CreateLogger("RadZen.Test").LogInformation("own line");
            }
            finally
            {
                // Restoring the previous global logger in finally keeps other tests' logging
                // intact even when a call throws.
                Log.Logger = previous;
            }

            lock (events)
            {
                Assert.DoesNotContain(events, e => e.MessageTemplate.Text == "SELECT 1");
                Assert.Contains(events, e => e.MessageTemplate.Text == "own line");
            }
        }
    }
}
