/*
 * Runs the installer's entry point in-process with the console redirected, and checks two things.
 * For each verb, the run must reach the Windows service-manager call and print the native-library
 * load failure. When a required option is missing, the parser must reject the command line before
 * any such call. A first-chance exception hook records the stack at the first
 * DllNotFoundException, which shows which installer method was on the path. The Error writer is
 * installed once and cleared at the start of every Run, so each test's error assertions see only
 * its own run.
 */
using System.Runtime.ExceptionServices;
using Xunit;

namespace RadZen.Common.WindowsServiceInstaller.Tests
{
    public class ProgramTests
    {
        // Parser.Default keeps the Console.Error it first sees, so it is set once before any run.
        private static readonly StringWriter Error = new StringWriter();

        /// <summary>
        /// A static constructor runs before the class is first used, so no Run can reach the parser
        /// before this redirect is in place.
        /// </summary>
        static ProgramTests() => Console.SetError(Error);

        /// <summary>Runs Main; returns its output and the stack at the first failed advapi32 call (null if none).</summary>
        private static (string Output, string Stack) Run(string args)
        {
            var output = new StringWriter();
            var stdout = Console.Out;
            string stack = null;
            // First-chance handlers see every thrown exception, even ones Main later catches. The
            // ??= keeps the stack of the first load failure only, so later throws while unwinding
            // cannot overwrite it.
            EventHandler<FirstChanceExceptionEventArgs> onThrow = (_, e) =>
            {
                if (e.Exception is DllNotFoundException) stack ??= Environment.StackTrace;
            };
            // Clearing the shared writer is what keeps one test's parser output out of the next
            // test's assertions.
            Error.GetStringBuilder().Clear();
            Console.SetOut(output);
            // An empty reader makes any console read return end-of-input at once instead of
            // waiting.
            Console.SetIn(new StringReader(""));
            AppDomain.CurrentDomain.FirstChanceException += onThrow;
            try
            {
                // Arguments are split on single spaces, so no argument can contain a space. An
                // exception escaping Main surfaces here wrapped in a TargetInvocationException and
                // fails the test.
                typeof(ServiceInstaller).Assembly.EntryPoint.Invoke(null, new object[] { args.Split(' ') });
            }
            finally
            {
                // Undone in finally so a throwing Main cannot leave the handler attached or stdout
                // captured for later tests.
                AppDomain.CurrentDomain.FirstChanceException -= onThrow;
                Console.SetOut(stdout);
            }
            return (output.ToString(), stack);
        }

        [Theory]
        [InlineData("install --exe /opt/app/app --service RadZenTest --name RadZen_Test --description Test", "InstallService")]
        [InlineData("uninstall --service RadZenTest", "RemoveService")]
        [InlineData("start --service RadZenTest", "LaunchService")]
        [InlineData("stop --service RadZenTest", "StopService")]
        public void VerbReachesServiceManagerAndReportsFailure(string args, string call)
        {
            var (output, stack) = Run(args);

            // The stack trace lists frames as "Type.Method(", so the open parenthesis anchors the
            // match to a frame rather than any substring.
            Assert.Contains($"ServiceInstaller.{call}(", stack);
            Assert.Contains("AdvApi32.OpenSCManager(", stack);
            // The load failure's message appears on stdout, so Main reported it instead of letting
            // it escape.
            Assert.StartsWith("Unable to load shared library 'advapi32.dll'", output);
            Assert.Equal("", Error.ToString());
        }

        [Theory]
        [InlineData("install --exe /opt/app/app --service RadZenTest --name RadZen_Test", "description")]
        [InlineData("stop", "service")]
        public void MissingOptionIsRejectedWithUsage(string args, string option)
        {
            var (output, stack) = Run(args);

            // A null stack means no service-manager call was attempted at all.
            Assert.Null(stack);
            Assert.Equal("", output);
            Assert.Contains($"Required option '{option}' is missing.", Error.ToString());
            Assert.Contains($"--{option}", Error.ToString());
        }
    }
}
