/*
 * Starts and stops the MediaSCU desktop application around its engine and logging.
 */
using Autofac;
using RadZen.MediaSCU.Engine;
using RadZen.MediaSCU.UI;
using Serilog;
using System;
using System.IO;
using System.Windows;

namespace RadZen.MediaSCU
{
    public partial class App : Application
    {
        private IMediaSCUEngine mediaSCUEngine;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Configured before the container is built, because the container's logger factory
            // writes to Log.Logger. Files roll daily under the local application data folder.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RadZen MediaSCU", "logs", "mediascu-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();

            var container = MediaSCUContainer.Build();
            mediaSCUEngine = container.Resolve<IMediaSCUEngine>();
            // The engine is started before the main window is shown.
            mediaSCUEngine.Startup();

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Null-conditional because Exit can be raised when startup failed before the engine
            // was resolved.
            mediaSCUEngine?.Shutdown();
            // Flushes buffered log events before the process ends.
            Log.CloseAndFlush();
        }
    }
}
