/*
 * Binds the start verb, whose single required service name is passed to
 * ServiceInstaller.LaunchService.
 */
using CommandLine;

namespace RadZen.Common.WindowsServiceInstaller
{
    [Verb("start", HelpText = "Starts a Windows service.")]
    internal class StartOptions
    {
        [Option("service", Required = true, HelpText = "Unique name used to identify the service.")]
        public string serviceName { get; set; }
    }
}
