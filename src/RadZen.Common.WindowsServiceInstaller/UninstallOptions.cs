/*
 * Binds the uninstall verb; its required service name goes straight to
 * ServiceInstaller.RemoveService, not UninstallService.
 */
using CommandLine;

namespace RadZen.Common.WindowsServiceInstaller
{
    [Verb("uninstall", HelpText = "Uninstalls a Windows service.")]
    internal class UninstallOptions
    {
        [Option("service", Required = true, HelpText = "Unique name used to identify the service.")]
        public string serviceName { get; set; }
    }
}
