using PrinoVan.Enums;
using PrinoVan.Model;
using PrinoVan.Service.SpoolListenerService;
using PrinoVan.Utils;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace PrinoVan.Service.PrinterManager {
    /// <summary>
    /// Installs and removes the CAT printers, the PDF printers of the printer settings, with the PDF printer driver the setup installs.
    /// </summary>
    public abstract class PrinterManagerBase {
        /// <summary>
        /// Setup component that installs the PDF printer driver
        /// </summary>
        private const string PRINTER_COMPONENT = "pdfprinter";
        private const string FILE_TYPE_PROG_ID_PREFIX = "CATClient";
        private const string CLASSES_KEY = @"SOFTWARE\Classes";

        /// <summary>
        /// The manager of the installed PDF printer driver; <c>null</c> if the printer component was deselected in the setup.
        /// </summary>
        public static PrinterManagerBase PrinterManager => IsPrinterComponentEnabled ? ClawPdfPrinterManager.Instance : null;

        public static bool IsPrinterComponentEnabled => MiscUtils.IsInstallerComponentEnabled(PRINTER_COMPONENT);

        public static bool CanInstallMultiplePrinters {
            get {
                var printerManager = PrinterManager;
                if (printerManager == null) {
                    return false;
                }
                printerManager.ReevaluateInstallPath();
                return printerManager.CanFindInstallation;
            }
        }

        public abstract bool CanFindInstallation { get; }
        public abstract string InstallPath { get; }

        /// <summary>
        /// Printer the setup of the printer driver creates by itself; it is removed unless a printer setting uses its name.
        /// </summary>
        public abstract string AutomaticallyCreatedDefaultPrinterName { get; }

        public abstract void InstallPrinter(string printerName);
        public abstract void DeletePrinter(string printerName);
        public abstract void ReevaluateInstallPath();

        protected abstract void DoAdditionalWorkAfter();
        protected abstract bool IsInstalledCATPrinter(string printerName);
        protected abstract bool IsCATPrinterDriverPrinterPort(string printerPort);

        public static string GetDefaultPrinter() => new PrinterSettings().PrinterName;

        public static string[] GetInstalledPrinters(PrinterFilter printerFilter) {
            var printers = PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
            if (printerFilter == PrinterFilter.AllPrinters) {
                return printers;
            }
            var catPrinters = GetCATPrinters();
            var onlyCatPrinters = printerFilter == PrinterFilter.OnlyCatPrinters;
            return printers.Where(x => catPrinters.Contains(x) == onlyCatPrinters).ToArray();
        }

        /// <summary>
        /// CAT printers: printers on the port of the PDF printer driver that the driver's settings assign to CAT Client
        /// </summary>
        private static HashSet<string> GetCATPrinters() {
            var catPrinters = new HashSet<string>();
            var printerManager = PrinterManager;
            if (printerManager == null) {
                return catPrinters;
            }
            using (var searcher = new ManagementObjectSearcher("SELECT Name, PortName FROM Win32_Printer")) {
                foreach (var printer in searcher.Get().Cast<ManagementObject>()) {
                    var printerName = (string)printer["Name"];
                    if (printerManager.IsCATPrinterDriverPrinterPort((string)printer["PortName"]) && printerManager.IsInstalledCATPrinter(printerName)) {
                        catPrinters.Add(printerName);
                    }
                }
            }
            return catPrinters;
        }

        /// <summary>
        /// Installs the CAT printers the printer settings enable, removes the others and registers the file types of the printer settings.
        /// </summary>
        public void HandlePrinterChanges() {
            ReevaluateInstallPath();
            if (!CanFindInstallation) {
                Debug.WriteLine("Printer driver installation not found. Cannot handle printer changes");
                return;
            }

            var printerSettings = Setting<PrinterSetting>.Instances.Items.ToArray();
            var enabledPrinterNames = printerSettings.Where(x => x.EnablePdfPrinter).Select(x => x.Name).ToArray();
            var installedCatPrinters = GetInstalledPrinters(PrinterFilter.OnlyCatPrinters);
            var printersChanged = false;

            foreach (var printerName in installedCatPrinters.Except(enabledPrinterNames)) {
                DeletePrinter(printerName);
                printersChanged = true;
            }
            foreach (var printerName in enabledPrinterNames.Except(installedCatPrinters)) {
                InstallPrinter(printerName);
                printersChanged = true;
            }
            if (!enabledPrinterNames.Contains(AutomaticallyCreatedDefaultPrinterName) && GetInstalledPrinters(PrinterFilter.AllPrinters).Contains(AutomaticallyCreatedDefaultPrinterName)) {
                DeletePrinter(AutomaticallyCreatedDefaultPrinterName);
                printersChanged = true;
            }

            DoAdditionalWorkAfter();
            RegisterFileTypes(printerSettings);

            if (printersChanged && SpoolListenerServiceHelper.IsServiceInstalled) {
                SpoolListenerServiceHelper.RestartServiceAsync().Wait();
            }
            Debug.WriteLine("Handled printer changes");
        }

        /// <summary>
        /// Opens the files of the types the printer settings register for with CAT Client, which prints them with that printer setting.
        /// </summary>
        private static void RegisterFileTypes(PrinterSetting[] printerSettings) {
            var fileTypes = printerSettings.Select(x => x.RegisterForFileType).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.ToLowerInvariant()).ToArray();
            var command = $"\"{MiscUtils.GetLauncherPathOrAppPath()}\" \"%1\"";

            // Read-only where nothing changes: the unelevated tray process runs this at startup, and extension keys may deny write
            using (var classesKey = Registry.LocalMachine.OpenSubKey(CLASSES_KEY)) {
                foreach (var fileType in classesKey.GetSubKeyNames().Where(x => x.StartsWith(".") && !fileTypes.Contains(x.ToLowerInvariant()))) {
                    using (var fileTypeKey = classesKey.OpenSubKey(fileType)) {
                        if (fileTypeKey?.GetValue(null) is string progId && progId == FILE_TYPE_PROG_ID_PREFIX + fileType.ToLowerInvariant()) {
                            using (var writableFileTypeKey = classesKey.OpenSubKey(fileType, true)) {
                                writableFileTypeKey.DeleteValue("");
                            }
                            Registry.LocalMachine.DeleteSubKeyTree($@"{CLASSES_KEY}\{progId}", false);
                            Debug.WriteLine($"Unregistered file type {fileType}");
                        }
                    }
                }
                foreach (var fileType in fileTypes) {
                    var progId = FILE_TYPE_PROG_ID_PREFIX + fileType;
                    using (var commandKey = classesKey.OpenSubKey($@"{progId}\shell\open\command"))
                    using (var fileTypeKey = classesKey.OpenSubKey(fileType)) {
                        if (command == (string)commandKey?.GetValue(null) && progId == (string)fileTypeKey?.GetValue(null)) {
                            continue;
                        }
                    }
                    Registry.SetValue($@"{Registry.LocalMachine.Name}\{CLASSES_KEY}\{progId}\shell\open\command", "", command);
                    Registry.SetValue($@"{Registry.LocalMachine.Name}\{CLASSES_KEY}\{fileType}", "", progId);
                    Debug.WriteLine($"Registered file type {fileType}");
                }
            }
        }

        protected static async Task StartPrinterDriverProcess(string exePath, string arguments, string action, string printerName) {
            var info = new ProcessStartInfo {
                FileName = exePath, Arguments = arguments,
                UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using (var process = Process.Start(info)) {
                await Task.Run(() => process.WaitForExit());
                if (process.ExitCode != 0) {
                    Debug.WriteLine($"Encountered error when trying to {action} printer \"{printerName}\". Error code: {process.ExitCode}");
                } else {
                    Debug.WriteLine($"Printer \"{printerName}\": {action} done");
                }
            }
        }

        /// <summary>
        /// Folder the PDF printer saves the printed documents of a printer in; <paramref name="printerName"/> may be the driver's placeholder.
        /// </summary>
        protected static string GetTargetFolder(string printerName) {
            var printersPath = Path.Combine(MiscUtils.GetConfigPathProgramData(), "Printers");
            Directory.CreateDirectory(printersPath);
            MiscUtils.GiveEveryoneFullAccessToDirectory(printersPath);
            return Path.Combine(printersPath, printerName);
        }
    }
}
