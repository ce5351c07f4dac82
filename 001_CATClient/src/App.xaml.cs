/*
 * Starts the client and picks its mode from the first real command-line argument. Main either runs
 * a one-shot job (hosting a printer service, handling printer changes, answering a browser
 * extension) and returns an exit code, or builds the WPF App. The App constructor sets up logging
 * and migrates settings, and Application_Startup enforces a single instance and starts proxy
 * setup, background jobs and the tray icon. Command lines from startup or from later launches go
 * through ProcessCommandLineArgs, which runs scheduler jobs, handles app URLs or opens a print
 * window. That window is fed by static printing properties, while the shutdown mode is switched
 * during printing and later put back.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using IlxToolsLibrary;
using System.IO;
using System.Threading.Tasks;
using ReactiveUI;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Timers;
using System.Collections.Generic;
using System.Windows.Forms;
using PrinoVan.Services.System;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using PrinoVan.IoCHelper;
using PrinoVan.Service;
using PrinoVan.Model;
using PrinoVan.View;
using PrinoVan.Utils;
using PrinoVan.Enums;
using PrinoVan.Service.UploadServiceHelper;
using PrinoVan.Service.TcpPrinterService;
using PrinoVan.Service.SpoolListenerService;
using PrinoVan.Service.DownloadServiceHelper;
using PrinoVan.Service.BackgroundTasks;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PrinoVan
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        /// <summary>
        /// Serves twice: as the name of the global event that CloseLauncher signals, and as the
        /// AppUserModelID that Main sets for every window in the process.
        /// </summary>
        const string LAUNCHER_APP_ID = "489afa12-5f54-41ce-a394-2f572047e9ae";

        /// <summary>
        /// Key passed to SingleInstance so that only one interactive process runs per session.
        /// </summary>
        public const string UNIQUE_APP_ID = "5751a2af-19ed-4653-9ba1-e4f126c53005";
        public const string MS_APPCENTER_ID = "<appcenter-app-secret>";
        public const string STARTUP_REG_VALUE_NAME = "CAT Client";
        public const string WINDOWS_SERVICE_NAME = "CATClientService";
        public const string FIREFOX_EXTENSION_ID = "{5dbc4244-0d07-42c6-9ca1-3242a38a3a69}";
        public const string CHROMIUM_EXTENSION_ID = "bigcaoimabgfhhnenfdielhpnndcejka";
        /// <summary>
        /// Main compares the command-line arguments against these composed extension URLs and IDs
        /// to detect a browser extension calling the exe.
        /// </summary>
        public const string CHROMIUM_EXTENSION_URL = "chrome-extension://" + CHROMIUM_EXTENSION_ID + "/";
        public const string CHROMIUM_WEBSTORE_EXTENSION_ID = "mehcpbmcdcccbkdfhmamhehmabejkejb";
        public const string CHROMIUM_WEBSTORE_EXTENSION_URL = "chrome-extension://" + CHROMIUM_WEBSTORE_EXTENSION_ID + "/";
        public const string WEBSTORE_EXTENSION_URL = "https://chromewebstore.google.com/detail/bravera-client/" + CHROMIUM_WEBSTORE_EXTENSION_ID;

        /// <summary>
        /// Holds the shutdown mode from before the first print request, or null when no print
        /// request is pending. Being non-null stops a second request from overwriting it with
        /// OnLastWindowClose.
        /// </summary>
        ShutdownMode? _shutdownModeBeforePrinting;

        // Keeping track of a tasl
        static Task _setupProxyTask;

        NotifyIcon NotificationIcon { get; set; } = null;
        public static string[] LastCommandlineArgs { get; private set; }

        /// <summary>
        /// True only in plain UI mode, set by Main's final branch. It gates every dialog and the
        /// tray icon, so background modes never block on UI.
        /// </summary>
        internal static bool IsInteractive { get; set; } = false;
        /// <summary>
        /// When set, UnhandledException ends the process with exit code 1 after logging. Main sets
        /// it before each App run.
        /// </summary>
        static bool ExitOnException { get; set; } = false;
        /// <summary>
        /// Set by SetupSystemConfig before it builds an App, so the constructor skips settings
        /// migration and startup only shows the configuration window.
        /// </summary>
        public static bool IsSystemConfigSetup { get; set; } = false;

        static bool IsLoggingAlreadySetup { get; set; } = false;

        public static bool CanExecuteHourlyJobs { get; set; } = true;

        /// <summary>
        /// Printing context that the print window reads. It is filled either from command-line
        /// arguments or from the parameters of a browser PDF URL.
        /// </summary>
        public static PrinterSetting CurrentPrinterSetting { get; set; }
        public static string PrintingFilePath { get; set; }
        public static string PrintingSourceUrl { get; set; }
        public static string PrintingReferrerUrl { get; set; }

        /// <summary>
        /// Callers can await this even before Application_Startup has started proxy setup, because
        /// a missing task is reported as already completed.
        /// </summary>
        public static Task SetupProxyTask => _setupProxyTask ?? Task.CompletedTask;

        /// <summary>
        /// Idempotent through IsLoggingAlreadySetup, so Main's mode branches and the App
        /// constructor can both call it. Any LogFileManager.CurrentLogType must be assigned before
        /// the first call.
        /// </summary>
        private static void SetupLogging()
        {
            if (IsLoggingAlreadySetup) return;
            AppDomain.CurrentDomain.UnhandledException += UnhandledException;
            // Picks the first writable log file name whose file is absent or at most 500,000,000
            // bytes. For example, a 600 MB file makes it move on to the next counter-suffixed
            // name.
            var logFileName = MiscUtils.GetFileNameWithCounterWritable(LogFileManager.LogFilePath, out var logfileStream, filePath =>
            {
                // Use the next file name if this one is bigger than 500 MB
        	    return File.Exists(filePath) == false || new FileInfo(filePath).Length <= 500000000;
            });
            // Seeks to the end so new lines are appended to an existing log instead of overwriting
            // it.
            logfileStream.Position = logfileStream.Length;
            Debug.WriteLine("Log file: " + logFileName);
            try
            {
                // Add Listeners: AppCenter, log file
                Debug.Listeners.AddRange(new TraceListener[]
                {
                    new AppCenterTraceListener(),
			        new DateTimeTextWriterTraceListener(logfileStream),
                });
                // Flushes after every write so log lines still reach the file when the process
                // ends through Environment.Exit.
                Debug.AutoFlush = true;
                IsLoggingAlreadySetup = true;
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
            }

        }

        System.Timers.Timer Timer { get; } = new(3000);

        public App()
        {
            SetupLogging();

            Debug.WriteLine("Program started");
            CatClientProcessManager.LogCatProcesses();

            // In system-configuration mode the user settings are left untouched.
            if (!IsSystemConfigSetup)
            {
                try
                {
                    SettingsMigrator.MigrateSettings();
                    // IsUpdate is expected to be true after a new version is installed. Upgrade
                    // copies the previous version's user settings, and the flag is cleared and
                    // saved so the upgrade runs only once.
                    if (PrinoVan.Properties.Settings.Default.IsUpdate)
                    {
                        Debug.WriteLine("Upgrading settings file");
                        PrinoVan.Properties.Settings.Default.Upgrade();
                        PrinoVan.Properties.Settings.Default.IsUpdate = false;
                        PrinoVan.Properties.Settings.Default.Save();
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteLine($"Settings migration failed. Using defaults. Error: {e}");
                }
            }

            IlxToolsLibrary.WPF.InitApp();


            // Register views for viewModels
            Splat.Locator.CurrentMutable.RegisterViewsForViewModels(Assembly.GetCallingAssembly());

            // Keeps the app alive with no open windows, since it lives in the tray. Print handling
            // and SetupSystemConfig switch to OnLastWindowClose when a closing window should end
            // the app.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }
        /// <summary>
        /// Signals the global named event that the launcher waits on. If the event exists but
        /// access is denied, the error is logged and nothing else happens.
        /// </summary>
        public static void CloseLauncher()
        {
            try
            {
                if (EventWaitHandle.TryOpenExisting(@"Global\" + LAUNCHER_APP_ID, out var eventWaitHandle))
                {
                    Debug.WriteLine("Closing Launcher");
                    eventWaitHandle.Set();
                    Debug.WriteLine("Closed Launcher");
                    return;
                }
            }
            catch (UnauthorizedAccessException e)
            {
                Debug.WriteLine(e);
                return;
            }
            Debug.WriteLine($"EventWaitHandle with name \"{LAUNCHER_APP_ID}\" doesn't exist");
        }

        /// <summary>
        /// Registered once in SetupLogging for exceptions from any thread. It logs, reports to
        /// AppCenter if configured, and shows a dialog only in interactive mode. Dispatcher.Invoke
        /// is needed because the event can arrive off the UI thread.
        /// </summary>
        static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject != null)
            {
                Debug.WriteLine("Unhandled exception: " + e.ExceptionObject);

                if (e.ExceptionObject is Exception ex)
                {
                    if (AppCenter.Configured)
                    {
                        Crashes.TrackError(ex);
                    }

                    if (IsInteractive)
                    {
                        Current.Dispatcher.Invoke(() => new ExceptionViewer("Es ist ein unerwarteter Fehler aufgetreten.", ex).ShowDialog());
                    }

                }
                else
                {
                    if (IsInteractive)
                    {
                        MessageBox.Show(e.ExceptionObject.ToString(), "Error");
                    }
                }
            }
            else
            {
                Debug.WriteLine("Unhandeled exception (null): " + e);
            }

            if (ExitOnException)
            {
                Environment.Exit(1);
            }

        }

        static void Configure(bool setStartup)
        {
        }

        /// <summary>
        /// Produces "DOMAIN|MACHINE|user", which Main passes to AppCenter as the user ID.
        /// </summary>
        static string GetDiagnosticsUserId()
        {
            return Environment.UserDomainName + "|" + Environment.MachineName + "|" + Environment.UserName;
        }

        /// <summary>
        /// Loads proxy credentials from the system configuration and then applies them.
        /// Interactively, it asks ProxyAuthWindow.CheckProxy about the server. Otherwise, it sets
        /// the credentials on the default web proxy.
        /// </summary>
        public static async Task SetupProxy()
        {
            string proxyUsername = null;
            string proxyPassword = null;

            // Check if config already exists
            try
            {
                if (!string.IsNullOrWhiteSpace(IoC.SystemConfigurationProvider.Instance.ProxyPassword))
                {
                    // Prior to version 2.3.2 password was saved in plaintext, do transparent change and use encryption on new versions
                    // Clients that would need to downgrade to versions 2.3.0/2.3.1 will need to edit the config file.
                    if (IoC.SystemConfigurationProvider.Instance.ProxyPassword.Length < 50)
                    {
                        proxyPassword = IoC.SystemConfigurationProvider.Instance.ProxyPassword;
                    }
                    else
                    {
                        proxyPassword = PasswordUtils.DecryptPassword(IoC.SystemConfigurationProvider.Instance.ProxyPassword, DataProtectionScope.LocalMachine);
                    }
                    proxyUsername = IoC.SystemConfigurationProvider.Instance.ProxyUser;
                    Debug.WriteLine("Using proxy user from config: " + proxyUsername);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }

            if (IsInteractive)
            {
                // Use the server website, which respects the proxy
                var testUrl = new Uri(IoC.SystemConfigurationProvider.Instance.ServerSchemeHost).GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
                var proxyCheckResult = await ProxyAuthWindow.CheckProxy(testUrl, "", proxyUsername, proxyPassword, true);
                // A non-null window means the user had to enter credentials. The proxy URL, user
                // name and the password encrypted with machine scope are then saved.
                if (proxyCheckResult.ProxyAuthWindow != null)
                {
                    Debug.WriteLine("Saving proxy user to config: " + proxyUsername);
                    IoC.SystemConfigurationProvider.Instance.ProxyUrl = proxyCheckResult.ProxyUri.ToString();
                    IoC.SystemConfigurationProvider.Instance.ProxyUser = proxyCheckResult.ProxyAuthWindow.Username;
                    IoC.SystemConfigurationProvider.Instance.ProxyPassword = PasswordUtils.EncryptPassword(proxyCheckResult.ProxyAuthWindow.Password, DataProtectionScope.LocalMachine);
                    IoC.SystemConfigurationProvider.Save();
                }
            }
            else
            {
                // No stored user means no credentials are set, and the default proxy stays as it
                // is.
                if (proxyUsername is not null)
                {
                    System.Net.WebRequest.DefaultWebProxy.Credentials = new System.Net.NetworkCredential(proxyUsername, proxyPassword);
                }
            }
        }

        private void SetupNotificationIcon()
        {
            NotificationIcon = new NotifyIcon();
            NotificationIcon.Icon = PrinoVan.Properties.Resources.icon;
            // The menu order matters. Index 0 (Settings) is toggled by
            // SetNotifyIconSettingsMenuItemEnabled, and index 1 (Restart) is shown and relabeled
            // by the UpdateInstalled handler.
            NotificationIcon.ContextMenu = new System.Windows.Forms.ContextMenu(new[]{
                    new MenuItem("Settings", showSettings),
                    new MenuItem("Restart new version", (sender, args) =>
                    {
                        var settingsWindowInstance = Windows.OfType<SettingsWindow>().FirstOrDefault();
                        if (settingsWindowInstance is not null)
                        {
                            // If the settings window refuses to close, the restart is dropped.
                            if (!settingsWindowInstance.TryClose())
                            {
                                return;
                            }
                        }
                        if (!TryRestartNewVersion())
                        {
                            // if it fails keep the SettingsWindow open until the user closes it
                            if (settingsWindowInstance is not null)
                            {
                                SettingsWindow.ShowDialogAndSetMainWindowTopmost();
                            }
                        }
                    }) { Visible = false },
                    new MenuItem("Exit", (o, eargs) =>
                    {
                        var settingsWindowInstance = Windows.OfType<SettingsWindow>().FirstOrDefault();
                        if (settingsWindowInstance is null)
                        {
                            Current.Shutdown();
                            return;
                        }
                        // Close can be cancelled by the window. Shutdown only happens when the
                        // window has actually left the Windows collection.
                        settingsWindowInstance.Close();
                        if (!Windows.OfType<SettingsWindow>().Contains(settingsWindowInstance))
                        {
                            Current.Shutdown();
                        }
                    })
                });
            NotificationIcon.Visible = true;
            NotificationIcon.DoubleClick += showSettings;
        }

        private void showSettings(object sender, EventArgs e)
        {
            // If a settings window is already showing, the most recently added window is brought
            // to the front instead of opening another.
            if (!SettingsWindow.IsWindowVisible)
            {
                SettingsWindow.ShowDialogAndSetMainWindowTopmost();
            }
            else
            {
                Windows[Windows.Count - 1].Activate();
            }
        }

        /// <summary>
        /// Starts the launcher and ends this process with exit code 0, so true is returned only
        /// nominally. Without a launcher path, it reports the error and returns false.
        /// </summary>
        public static bool TryRestartNewVersion()
        {
            string launcherExePath = MiscUtils.GetLauncherPathOrNull();
            if (launcherExePath is not null)
            {
                Process.Start(launcherExePath).Dispose();
                Environment.Exit(0);
                return true;
            }
            MessageBox.Show("Not able to find CAT to restart", "Error restarting", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            Debug.WriteLine("Trying to initialize as first Instance");
            // A second process shuts down here. ISingleInstanceApp gives the running instance
            // SignalExternalCommandLineArgs, which handles command lines the same way as startup.
            if (!SingleInstance<App>.InitializeAsFirstInstance(UNIQUE_APP_ID)) {
                Debug.WriteLine("Another instance is already running. Shutting down.");
                this.Shutdown();
                return;
            }
            // SetupSystemConfig already set OnLastWindowClose, so closing this modal window ends
            // the app.
            if (IsSystemConfigSetup)
            {
                new SystemConfigurationWindow(true).ShowDialog();
                return;
            }

            Configure(true);

            // Use a task to not block
            _setupProxyTask = SetupProxy();

            BackgroundTaskHelper.ExecuteBackgroundTask(
                GeneralBackgroundTasks.CheckAutostartExePath);

            // Old Cleanup for version < 2.3.0
            BackgroundTaskHelper.ExecuteBackgroundTask(
                GeneralBackgroundTasks.RemoveConfigTokenIfInvalid);

            BackgroundTaskHelper.ExecuteBackgroundTask(
                UrlUtils.CreateUrlHandler);

            if (IsInteractive)
            {
                SetupNotificationIcon();

                UpdateSignalService.UpdateInstalled += (s, version) =>
                                {
                                    MenuItem restartMenuItem = NotificationIcon.ContextMenu.MenuItems[1];
                                    restartMenuItem.Visible = true;
                                    restartMenuItem.Text = $"Restart new version ({version})";
                                };

                Service.UploadServiceHelper.BackgroundService.Start(false);
                Service.DownloadServiceHelper.BackgroundService.Start(false);
                ProcessCommandLineArgs(Environment.GetCommandLineArgs().ToList());
            }
            else
            {
                await TaskSchedulerTasks.DoTaskSchedulerTasks(true);
                Shutdown();
            }

        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            NotificationIcon.ShowBalloonTip(100, "Hi", "This is a BallonTip from Windows Notification", ToolTipIcon.Info);
        }
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            ProcessCommandLineArgs(args);
            return true;
        }
        /// <summary>
        /// args[0] is the executable path. With no further argument, the settings window is shown
        /// or brought to the front. Otherwise the first argument selects scheduler jobs, URL
        /// handling, or printing, where the remaining arguments name a printer and a file.
        /// </summary>
        private async void ProcessCommandLineArgs(IList<string> args)
        {
            Debug.WriteLine("Processing command line: " + string.Join(" ", args));
            LastCommandlineArgs = args.ToArray();

            if (args.Count >= 2)
            {
                switch (args[1])
                {
                    case "/startup":  // At startup
                    case "/scheduler":  // Task scheduler
                        await TaskSchedulerTasks.DoTaskSchedulerTasks(false);
                        return;
                }

                if (UrlUtils.IsSolbevanUrl(args[1]))
                {
                    HandleUrlArg(args);
                    return;
                }

                // The original mode is saved only once, so repeated print requests still restore
                // the pre-printing mode. OnLastWindowClose lets closing the print window end the
                // app until RestoreShutdownModeToBeforePrinting runs.
                if (!_shutdownModeBeforePrinting.HasValue)
                {
                    _shutdownModeBeforePrinting = ShutdownMode;
                    ShutdownMode = ShutdownMode.OnLastWindowClose;
                }

                if (TryGetPrinterSettingFromArgs(out var printerSetting))
                {
                    CurrentPrinterSetting = printerSetting;
                    PrintingFilePath = GetFileFromArgs();
                    var win = new MainWindow();
                    MainWindow = win;
                    win.Show();
                }
            }
            else
            {

                var settingsWindowInstance = Windows.OfType<SettingsWindow>().FirstOrDefault();

                if (settingsWindowInstance is not null)
                {
                    Debug.WriteLine("SettingsWindow already visible");
                    settingsWindowInstance.WindowState = WindowState.Normal;
                    settingsWindowInstance.Activate();
                }
                else
                {
                    SettingsWindow.ShowDialogAndSetMainWindowTopmost();
                }
            }

        }

        /// <summary>
        /// For NFC URLs, an open NFC window is kept when the image in the URL is unchanged.
        /// Otherwise it is replaced by a new modal one. Browser PDF URLs set the printing
        /// properties from the URL and open a non-modal print window.
        /// </summary>
        private void HandleUrlArg(IList<string> args)
        {
            string url = args[1];

            if (UrlUtils.IsNfcUrl(url))
            {
                var instance = Windows.OfType<NfcTransmissionWindow>().FirstOrDefault();
                if (instance != null)
                {
                    if (instance.ViewModel.DidImageChange(args[1]))
                        instance.Close();
                    else
                        return;
                }
                var win = new NfcTransmissionWindow();
                MainWindow = win;
                win.ShowDialog();
            }
            else if (UrlUtils.IsBrowserPdfUrl(url))
            {
                if (!_shutdownModeBeforePrinting.HasValue)
                {
                    _shutdownModeBeforePrinting = ShutdownMode;
                    ShutdownMode = ShutdownMode.OnLastWindowClose;
                }

                SetPrintParameters(url);

                var win = new MainWindow();
                MainWindow = win;
                win.Show();
            }
        }

        /// <summary>
        /// Works on LastCommandlineArgs, with the file as the last argument. For example, [exe,
        /// "a.pdf"] matches a printer registered for ".pdf" (case-insensitive) or falls back to the
        /// default printer. [exe, "Office", "a.pdf"] looks for printer "Office". [exe, "My",
        /// "Printer", "a.pdf"] joins the middle arguments into "My Printer".
        /// </summary>
        bool TryGetPrinterSettingFromArgs(out PrinterSetting printerSetting)
        {
            string printerName;
            var args = LastCommandlineArgs;

            if (args.Length < 3)
            {
                // Use PDF Printer if there is a filename is in the argument
                string lastArg = args[args.Length - 1];
                string fileExtension = System.IO.Path.GetExtension(lastArg);
                printerSetting = Model.Setting<PrinterSetting>.Instances.Items.FirstOrDefault(x => string.Equals(x.RegisterForFileType, fileExtension, StringComparison.OrdinalIgnoreCase));
                if (printerSetting is not null)
                {
                    return true;
                }
                else
                {
                    Debug.WriteLine("No printer with file extension " + fileExtension + " found. Using Default CAT PDF printer intead");
                    // Fallback: use default CAT printer:
                    printerSetting = PrinterSetting.DefaultCatPrinter;
                    if (printerSetting is not null)
                    {
                        return true;
                    }
                    else
                    {
                        MessageBox.Show("Could not find default CAT printer.", "Printer not found", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
            }

            if (args.Length == 3)
            {
                printerName = args[1];
            }
            else
            {
                // Copies args[1] through args[Length-2] and joins them with spaces, because a
                // printer name containing spaces arrives split into several arguments.
                var printerParts = new string[args.Length - 2];
                Array.Copy(args, 1, printerParts, 0, printerParts.Length);
                printerName = string.Join(" ", printerParts);
            }

            printerSetting = Model.Setting<PrinterSetting>.Instances.Items.FirstOrDefault(x => x.Name == printerName);
            if (printerSetting is not null)
            {
                return true;
            }
            else
            {
                MessageBox.Show($"Could not find printer with name \"{printerName}\".\nMake sure it is listed when starting CAT Client", "Printer not found", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns the last argument, or null when only the executable path is present.
        /// </summary>
        string GetFileFromArgs()
        {
            string[] args = LastCommandlineArgs;
            if (args.Length >= 2)
            {
                return args[args.Length - 1];
            }
            return null;
        }
        /// <summary>
        /// Each missing parameter is reset to null, so values from an earlier print request never
        /// carry over.
        /// </summary>
        void SetPrintParameters(string url)
        {
            var parameters = UrlUtils.GetUrlParameters(url);

            if (parameters.TryGetValue("file", out var file))
                PrintingFilePath = file;
            else
                PrintingFilePath = null;

            if (parameters.TryGetValue("source_url", out var sourceUrl))
                PrintingSourceUrl = sourceUrl;
            else
                PrintingSourceUrl = null;

            if (parameters.TryGetValue("referer_url", out var referrerUrl))
                PrintingReferrerUrl = referrerUrl;
            else
                PrintingReferrerUrl = null;
        }

        public void RestoreShutdownModeToBeforePrinting()
        {
            if (_shutdownModeBeforePrinting.HasValue)
            {
                ShutdownMode = _shutdownModeBeforePrinting.Value;
                _shutdownModeBeforePrinting = null;
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Blocks exit until the upload service has stopped. Running the stop inside Task.Run
            // keeps its continuations off the blocked UI thread.
            Task.Run(async () => await Service.UploadServiceHelper.BackgroundService.Stop()).Wait();

            if (NotificationIcon != null)
            {
                NotificationIcon.Visible = false;
                // Disposing the icon removes it from the tray immediately rather than leaving a
                // stale icon behind.
                NotificationIcon.Dispose();
                NotificationIcon = null;
            }
        }

        internal void SetNotifyIconSettingsMenuItemEnabled(bool enabled)
        {
            NotificationIcon.ContextMenu.MenuItems[0].Enabled = enabled;
        }

        /// <summary>
        /// Runs for /setupSystemConfig. It returns without a window when command-line values were
        /// applied, when the install is very silent, or when a configuration file already exists.
        /// Otherwise it runs a fresh App that shows only the configuration window.
        /// </summary>
        private static void SetupSystemConfig(string[] args)
        {
            SetupLogging();
            Debug.WriteLine("Setting up System config");
            if (GeneralBackgroundTasks.TryOverridingSystemConfigs(args))
            {
                Debug.WriteLine("Was able to override >= 1 setting. Exiting.");
                return;
            }

            if (args.Contains("/VERYSILENT", StringComparer.OrdinalIgnoreCase))
            {
                Debug.WriteLine("VERYSILENT. Not opening Window");
                return;
            }

            if (SystemConfiguration.FileExists())
            {
                Debug.WriteLine("System Configuration already exists. Not opening Window");
            }
            else
            {
                Debug.WriteLine("Will open Window");
                ExitOnException = true;
                IsSystemConfigSetup = true;
                var app = new App();
                app.ShutdownMode = ShutdownMode.OnLastWindowClose;
                app.InitializeComponent();
                app.Run();
            }
        }

        /// <summary>
        /// Builds a length-prefixed frame: a 4-byte UTF-8 byte count in the machine's byte order,
        /// followed by the UTF-8 bytes. For example, on a little-endian machine "{}" becomes 02 00
        /// 00 00 7B 7D.
        /// </summary>
        static byte[] AddMessageLength(string message)
        {
            var length = (uint)Encoding.UTF8.GetByteCount(message);
            var messageBytes = Encoding.UTF8.GetBytes(message);
            var buffer = new byte[4 + messageBytes.Length];

            Unsafe.CopyBlock(ref buffer[0], ref Unsafe.As<uint, byte>(ref length), 4);
            Array.Copy(messageBytes, 0, buffer, 4, messageBytes.Length);

            return buffer;
        }

        /// <summary>
        /// Sends the browser extension configuration as one camel-cased JSON message on standard
        /// output, framed by AddMessageLength.
        /// </summary>
        static void SendBrowserExtensionConfigToExtension()
        {
            var jsonString = JsonConvert.SerializeObject(LocalBrowserExtensionConfiguration.Instance,
                new JsonSerializerSettings() { ContractResolver = new CamelCasePropertyNamesContractResolver() });
            using (var stdout = Console.OpenStandardOutput())
            {
                var bytes = AddMessageLength(jsonString);
                stdout.Write(bytes, 0, bytes.Length);
            }
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Init the event sink
            AppCenter.Start(MS_APPCENTER_ID, typeof(Analytics), typeof(Crashes));
            AppCenter.SetUserId(GetDiagnosticsUserId());

            // Init IoC; call before using any Instances
            IoC.InitializeServices();

            // Will be used to set the AppUserModelID of all windows within this process
            NativeMethods.SetCurrentProcessExplicitAppUserModelID(LAUNCHER_APP_ID);

            // Replaced by Environment.GetCommandLineArgs, whose element 0 is the executable path.
            // This is why every check below reads the mode switch from args[1].
            args = Environment.GetCommandLineArgs();
            Debug.WriteLine("CMD ARGS:\n " + string.Join(" ", Environment.GetCommandLineArgs().Select(p => p.Contains(" ") ? "\"" + p + "\"" : p)));


            // Each one-shot mode sets its log type before any logging setup and returns its own
            // exit code. /scheduler is the exception: it falls through and runs the App
            // non-interactively.
            if (args.Length >= 2 && args[1] == "/autostart")
            {
                CloseLauncher();

                LogFileManager.CurrentLogType = LogType.Other;
                SetupLogging();
                // Called by browser extension -> open the exe, check for pdf click and close
                Debug.WriteLine("Handling Browser Extension");
                GeneralBackgroundTasks.BlockAdobeReaderAutoOpenPdf();
                return 0;
            }
            else if (args.Length >= 2 && args[1] == "/scheduler")
            {
                LogFileManager.CurrentLogType = LogType.TaskScheduler;
                Debug.WriteLine($"Main, scheduler mode: Starttup command line: {string.Join(" ", args)}, version: {Assembly.GetExecutingAssembly().GetName().Version}");
            }
            else if (args.Length >= 2 && args[1] == "/tcpPrinterService")
            {
                LogFileManager.CurrentLogType = LogType.TcpPrinter;
                return TcpPrinterServiceHelper.HandleArg(
                    args.Length >= 3 ? args[2] : null,
                    args.Length >= 4 ? args[3] : null
                    );
            }
            else if (args.Length >= 2 && args[1] == "/spoolListenerService")
            {
                LogFileManager.CurrentLogType = LogType.SpoolListener;
                SpoolListenerServiceHelper.RunService();
                return 0;
            }
            else if (args.Length >= 2 && args[1] == "/doesSpoolListenerConfigExist")
            {
                // The answer is given as the exit code: 1 if the configuration exists, 0 if not.
                return SetupHelper.DoesSpoolListenerConfigExist() ? 1 : 0;
            }
            else if (args.Length >= 2 && args[1] == "/handlePrinterChanges")
            {
                LogFileManager.CurrentLogType = LogType.Other;
                SetupLogging();
                // HandlePrinterChanges passes App.LastCommandlineArgs on to the service restarts.
                // The call blocks so the process does not exit before the restarts finish.
                LastCommandlineArgs = args;
                BackgroundTaskHelper.ExecuteBackgroundTaskAsync(GeneralBackgroundTasks.HandlePrinterChanges)
                    .GetAwaiter().GetResult();
                return 0;
            }
            // Before version 2.3.0 this was run by the PDF24 installer
            else if (args.Length >= 2 && args[1] == "/savePdf24RegistryPath")
            {
                LogFileManager.CurrentLogType = LogType.Other;
                SetupLogging();
                Debug.WriteLine($"Saving PDF24 Registry Path");
                SetupHelper.SavePdf24RegistryPath();
                return 0;
            }
            // /setupSystemConfig commands
            // First run for initial setup
            else if (args.Length >= 2 && args[1] == "/setupSystemConfig")
            {
                LogFileManager.CurrentLogType = LogType.Other;
                LastCommandlineArgs = args;
                SetupSystemConfig(args);
                return 0;
            }
            else if (args.Length >= 3 &&
                ((args[args.Length - 1] == FIREFOX_EXTENSION_ID)
                    || (args[args.Length - 1] == CHROMIUM_EXTENSION_URL)
                    || (args[1] == CHROMIUM_EXTENSION_URL)
                    || (args[args.Length - 1] == CHROMIUM_WEBSTORE_EXTENSION_URL))
                    || ((args.Length >= 2 && args[1] == CHROMIUM_WEBSTORE_EXTENSION_URL)))
            {
                // If ^ this manifest file we are handling a browser extension

                SendBrowserExtensionConfigToExtension();
                return 0;
            }
            else if (args.Length >= 2 && args[1] == "/deleteAnyDesk")
            {
                LogFileManager.CurrentLogType = LogType.Other;
                SetupLogging();
                TaskSchedulerTasks.DeleteAnyDesk(true);
                return 0;
            }
            else
            {
                LogFileManager.CurrentLogType = LogType.UI;
                IsInteractive = true;
            }

            // Any UI or scheduler run that reaches this point ends with exit code 1 on an
            // unhandled exception.
            ExitOnException = true;

            var app = new App();
            app.InitializeComponent();
            app.Run();
            return 0;
        }


    }
}
