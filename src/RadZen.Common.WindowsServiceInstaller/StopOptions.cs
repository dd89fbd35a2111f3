/*
 * Binds the stop verb, whose required service name goes to ServiceInstaller.StopService, which
 * waits for the stop.
 */
using CommandLine;

namespace RadZen.Common.WindowsServiceInstaller
{
    [Verb("stop", HelpText = "Stops a Windows service.")]
    internal class StopOptions
    {
        [Option("service", Required = true, HelpText = "Unique name used to identify the service.")]
        public string serviceName { get; set; }
    }
}
