/*
 * Runs as a windowless WPF app that performs one update pass. The constructor sends Trace output
 * to the Application event log and turns on explicit shutdown, so the process stays up until
 * Application_Startup finishes the pass and calls Shutdown.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace AutoUpdater.Net
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            Trace.Listeners.Add(new EventLogTraceListener("Application"));
            Trace.AutoFlush = true;
            Debug.AutoFlush = true;

            IlxToolsLibrary.WPF.InitApp();

            ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            Updater updater = new Updater();
            await updater.CheckAndInstallUpdate();
            Shutdown();
        }
    }
}
