/*
 * Handles the command line for the TCP printer service: it routes all Debug output to the log
 * file, then installs, uninstalls or runs the service. A second argument of the form "start=..."
 * first changes the service start type. Install and uninstall run a fixed sequence of sc.exe
 * commands through StartMultipleSCs, each launched with elevation, and return the first relevant
 * exit code. Running sets up the proxy, then either hosts the service in-process under a debugger,
 * runs it under the service control manager, or asks that manager to start the installed service.
 */
using IlxToolsLibrary;
using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using PrinoVan.Utils;

namespace PrinoVan.Service.TcpPrinterService
{
    public static class TcpPrinterServiceHelper
    {
        public static int HandleArg(string arg, string arg2)
        {
            Debug.Listeners.Add(new DateTimeTextWriterTraceListener(LogFileManager.LogFilePath));
            // AutoFlush writes each line out immediately, so the log is current if the process
            // ends abruptly.
            Debug.AutoFlush = true;
            Debug.WriteLine("Program started");

            Debug.WriteLine($"Starting with arguments: {arg} {arg2}, version: {Assembly.GetAssembly(typeof(TcpPrinterServiceHelper))?.GetName().Version}");

            App.CloseLauncher();
            if (arg2 != null && arg2.StartsWith("start="))
            {
                // sc expects a space after "start=", so "start=auto" becomes "config
                // CATClientTCPPrinterService start= auto". A non-zero exit aborts before the main
                // action.
                var result = StartSC("config CATClientTCPPrinterService " + arg2.Replace("start=", "start= "), "configure the start type of the");
                if (result != 0)
                    return result;
            }

            // An unrecognized argument does nothing and returns 0. Both null and "/r" run the
            // service.
            switch (arg)
            {
                case "/i":
                    return InstallService();

                case "/u":
                    return UninstallService();
                case null:
                case "/r":
                    RunService(arg2);
                    break;
            }

            return 0;
        }

        private static int InstallService()
        {
            // Errors cancel this sequence, so a failed create returns its code without trying the
            // description or start.
            return StartMultipleSCs(
                true,
                $"create CATClientTCPPrinterService start= delayed-auto DisplayName= \"CAT Client TCP Printer Service\" binPath= \"{Process.GetCurrentProcess().MainModule.FileName} /tcpPrinterService /r\"", "install",
                "description CATClientTCPPrinterService \"CAT TCP Printer Service. Support: support@bravera.de\"", "change the description of the",
                "start CATClientTCPPrinterService", "start");
        }

        private static int UninstallService()
        {
            // Errors don't cancel this sequence, so delete is attempted even if stop fails, and
            // the method returns 0.
            return StartMultipleSCs(false,
                "stop CATClientTCPPrinterService", "stop", "delete CATClientTCPPrinterService", "uninstall");
        }

        /// <summary>
        /// Items come in pairs: sc arguments, then a phrase used in the error log. Four items give
        /// two sc calls, and an odd count throws.
        /// </summary>
        private static int StartMultipleSCs(bool cancelOnError, params string[] argsAndActions)
        {
            if (argsAndActions.Length % 2 != 0)
                throw new ArgumentException("argsAndActions must have an even number of items", nameof(argsAndActions));

            for (int i = 0; i < argsAndActions.Length; i = i + 2)
            {
                var args = argsAndActions[i];
                var action = argsAndActions[i + 1];
                var result = StartSC(args, action);
                if (result != 0 && cancelOnError)
                    return result;
            }

            return 0;
        }

        /// <summary>
        /// The runas verb requests elevation and needs UseShellExecute. Returns sc's exit code, or
        /// -1 when the process can't be started or waited on.
        /// </summary>
        private static int StartSC(string arguments, string action)
        {
            var info = new ProcessStartInfo
            {
                FileName = "sc.exe", Arguments = arguments, Verb = "runas",
                UseShellExecute = true, CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            try
            {
                using (var p = Process.Start(info))
                {
                    p.WaitForExit();
                    var exitCode = p.ExitCode;
                    if (exitCode != 0)
                    {
                        Debug.WriteLine($"Encountered error when trying to {action} service. Error code: {exitCode}");
                    }

                    return exitCode;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                return -1;
            }
        }

        private static void RunService(string arg)
        {
            // Proxy setup runs synchronously and finishes before the service object is created.
            App.SetupProxy().GetAwaiter().GetResult();

            var tcpPrinterService = new TcpPrinterService();
            // With no second argument the process hosts the service itself. With one, it asks the
            // service control manager to start the installed service instead.
            if (Debugger.IsAttached)
                tcpPrinterService.TestService();
            else if (arg == null)
                ServiceBase.Run(tcpPrinterService);
            else
            {
                var service = new ServiceController(TcpPrinterService.SERVICE_NAME);

                service.Start();
            }
        }
    }
}
