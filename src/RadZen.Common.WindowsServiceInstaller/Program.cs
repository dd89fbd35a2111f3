/*
 * Turns the command line into one of four verbs (install, uninstall, start or stop) and hands the
 * parsed options to the matching ServiceInstaller method. Only the handler for the verb that
 * parsed runs. Any exception it throws is caught and its message printed. Whatever the outcome,
 * the program then waits for console input before exiting.
 */
using System;

using CommandLine;
using PInvoke;

namespace RadZen.Common.WindowsServiceInstaller
{
    [Verb("install", HelpText = "Installs a Windows service.")]
    internal class InstallOptions
    {
        [Option("exe", Required = true, HelpText = "Name of the binary executable file to run.")]
        public string binaryPath { get; set; }

        [Option("service", Required = true, HelpText = "Unique name used to identify the service. This is not displayed.")]
        public string serviceName { get; set; }
        
        [Option("name", Required = true, HelpText = "Name to display when listing the service.")]
        public string displayName { get; set; }

        [Option("description", Required = true, HelpText = "A brief description of the service.")]
        public string description { get; set; }
    }

    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Parser.Default.ParseArguments<InstallOptions, UninstallOptions, StartOptions, StopOptions>(args)
                    .WithParsed<InstallOptions>(options =>
                    {
                        // Passes a null account and password and keeps the default service type,
                        // start type and error control, so the service is set to start
                        // automatically.
                        ServiceInstaller.InstallService(
                            options.binaryPath, options.serviceName, options.displayName, options.description, null, null);
                    })
                    .WithParsed<UninstallOptions>(options =>
                    {
                        // Removes the registration directly, without trying to stop the service
                        // first.
                        ServiceInstaller.RemoveService(options.serviceName);
                    })
                    .WithParsed<StartOptions>(options =>
                    {
                        ServiceInstaller.LaunchService(options.serviceName);
                    })
                    .WithParsed<StopOptions>(options =>
                    {
                        ServiceInstaller.StopService(options.serviceName);
                    })
                    ;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            Console.Read();
        }
    }
}
