using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using PrinoVan.Utils;

namespace PrinoVan.Service.SpoolListenerService
{
    public static class SpoolListenerServiceHelper
    {
        private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(30);

        public static bool IsServiceInstalled => ServiceController.GetServices().Any(x => x.ServiceName == SpoolListenerService.SERVICE_NAME);

        /// <summary>
        /// Runs the service, called by the service control manager with <c>/spoolListenerService</c>.
        /// </summary>
        public static void RunService()
        {
            Debug.Listeners.Add(new DateTimeTextWriterTraceListener(LogFileManager.LogFilePath));
            Debug.AutoFlush = true;
            Debug.WriteLine($"Program started, version: {Assembly.GetAssembly(typeof(SpoolListenerServiceHelper))?.GetName().Version}");

            App.CloseLauncher();
            App.SetupProxy().GetAwaiter().GetResult();

            var service = new SpoolListenerService();
            if (Debugger.IsAttached)
                service.TestService();
            else
                ServiceBase.Run(service);
        }

        /// <summary>
        /// Stops the service if it runs and starts it again, so that it listens to the printers as they are now.
        /// </summary>
        public static Task RestartServiceAsync()
        {
            return Task.Run(() =>
            {
                using (var service = new ServiceController(SpoolListenerService.SERVICE_NAME))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, StatusTimeout);
                    }

                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout);
                    Debug.WriteLine("Restarted spool listener service");
                }
            });
        }
    }
}
