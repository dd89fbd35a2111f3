/*
 * Declares the install, uninstall, start and stop verbs as empty option classes. The shared base
 * lets a parser callback match any of them with one type, and the verb's type alone decides which
 * service action runs.
 */
using CommandLine;

namespace RadZen.Common.StartUp
{
    /// <summary>A verb that installs, uninstalls, starts or stops the program as an operating-system service.</summary>
    public abstract class ServiceControlOptions
    {
    }

    [Verb("install", HelpText = "Installs the program as a Windows service.")]
    public class InstallServiceOptions : ServiceControlOptions
    {
    }

    [Verb("uninstall", HelpText = "Uninstalls the Windows service.")]
    public class UninstallServiceOptions : ServiceControlOptions
    {
    }

    [Verb("start", HelpText = "Starts the Windows service.")]
    public class StartServiceOptions : ServiceControlOptions
    {
    }

    [Verb("stop", HelpText = "Stops the Windows service.")]
    public class StopServiceOptions : ServiceControlOptions
    {
    }
}
