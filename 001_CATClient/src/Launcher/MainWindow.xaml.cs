/*
 * Sets up a timestamped debug log, gives the process an explicit AppUserModelID and records a
 * friendly name for CATClient.exe in the per-user MuiCache. It then starts the client whose
 * relative path is read from version.txt, passing on the launcher's own arguments. A background
 * task meanwhile creates a global named auto-reset event, waits up to five seconds for a signal
 * and then ends the process either way. The window cannot be closed and stays minimized, so the
 * process ends through Environment.Exit.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace AppStub
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The same ID names the global event, so a process that wants to signal the launcher opens
        /// "Global\" followed by this ID.
        /// </summary>
        private const string LAUNCHER_APP_ID = @"489afa12-5f54-41ce-a394-2f572047e9ae";

        public MainWindow()
        {
            SetupLogging();

            Debug.WriteLine("Setting Explicit App User Model ID");

            SetCurrentProcessExplicitAppUserModelID(LAUNCHER_APP_ID);
            InitializeComponent();

            Debug.WriteLine("Changing Taskbar Name");

            ChangeTaskbarName();

            Debug.WriteLine("Creating Event Wait Handle");

            // The wait runs on a thread-pool thread so the constructor goes on to launch the
            // client, and the timeout therefore runs alongside the client's start.
            Task.Run(CreateEventWaitHandleAndWait);

            Debug.WriteLine("Starting CAT Client");

            StartCatClient();
        }

        private static void SetupLogging()
        {
            AppDomain.CurrentDomain.UnhandledException += UnhandledException;

            var logFileFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData,
                    Environment.SpecialFolderOption.Create),
                "bravera GmbH", "CATClient",
                Debugger.IsAttached ? "DebugLogs" : "Logs", "CatLauncher");

            Directory.CreateDirectory(logFileFolder);

            var date = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var logFileName = "cat-client-log-" + Environment.UserDomainName + "-" +
                              Environment.UserName + "-" + date + ".txt";
            // The returned name is ignored; what matters is the stream from whichever candidate
            // opened. Candidates run "name.txt", "name (1).txt", "name (2).txt" and so on.
            GetFileNameWithCounterWritable(
                Path.Combine(logFileFolder, logFileName), out var fileStream);
            // OpenOrCreate keeps an existing file from earlier that day, so seeking to its end
            // appends instead of overwriting.
            fileStream.Position = fileStream.Length;
            Debug.Listeners.Add(new DateTimeTextWriterTraceListener(fileStream));
            Debug.AutoFlush = true;

            Debug.WriteLine("CAT Launcher started");
        }

        private static string GetFileNameWithCounterWritable(string originalFileName, out FileStream fileStream)
        {
            FileStream fs = null;
            // The lambda reports "exists" when opening fails, for example when another process
            // holds the file. That moves the search on to the next counter, and fs keeps the
            // stream from the attempt that succeeded.
            var fileName = GetFileSystemNameWithCounter(originalFileName, path =>
            {
                try
                {
                    fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                    return false;
                }
                catch (IOException)
                {
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    return true;
                }
            });
            fileStream = fs;
            return fileName;
        }

        private static string GetFileSystemNameWithCounter(string originalFileName, Func<string, bool> exists)
        {
            var directory = Path.GetDirectoryName(originalFileName);
            if (!exists(originalFileName)) return originalFileName;
            var fileName = Path.GetFileNameWithoutExtension(originalFileName);
            var extension = Path.GetExtension(originalFileName);
            var counter = 1;
            string path;
            do
            {
                // For "C:\L\log.txt" this yields "C:\L\log (1).txt", then "C:\L\log (2).txt", with
                // the counter starting at 1 on every call.
                path = Path.Combine(directory, string.Format("{0} ({1}){2}", fileName, counter, extension));
                counter++;
            } while (exists(path));

            return path;
        }

        private static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
                Debug.WriteLine($"UnhandledException: {ex}");
        }

        private static void ChangeTaskbarName()
        {
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\Shell\\MuiCache",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CATClient.exe.FriendlyAppName"), "bravera Client");
        }

        [DllImport("shell32.dll", SetLastError = true)]
        private static extern void SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string AppID);

        private static void StartCatClient()
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The file's text is combined with the launcher's folder as the client's relative
            // path.
            var version = File.ReadAllText(Path.Combine(baseDirectory, "version.txt"));
            var catClient = Path.Combine(baseDirectory, version);
            Debug.WriteLine("Found CAT Client: " + catClient);
            var startInfo = new ProcessStartInfo
            {
                FileName = catClient,
                Arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1)
                    .Select(p => p.Contains(" ") ? "\"" + p + "\"" : p)),
                WorkingDirectory = Path.GetDirectoryName(catClient),
                UseShellExecute = false
            };
            // Only the process handle is released; the launcher does not wait for the client.
            Process.Start(startInfo).Dispose();
        }

        private static void CreateEventWaitHandleAndWait()
        {
            var identity = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // Granting built-in Users Modify and Synchronize lets other processes in that group
            // set and wait on this global event.
            var eventAccessRule = new EventWaitHandleAccessRule(identity,
                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow);
            var eventSec = new EventWaitHandleSecurity();
            eventSec.AddAccessRule(eventAccessRule);

            try
            {
                // If the named event already exists it is opened rather than created; the created
                // flag is discarded.
                var waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset,
                    $@"Global\{LAUNCHER_APP_ID}", out _, eventSec);

                Debug.WriteLine("EventWaitHandle created. Waiting...");

                if (waitHandle.WaitOne(5000))
                    Debug.WriteLine("Received signal");
                else
                    Debug.WriteLine("Waiting for signal timed out");
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
                // After a failure, sleeping keeps the launcher alive about as long as a timed-out
                // wait would.
                Thread.Sleep(5000);
            }

            Debug.WriteLine("Exiting CAT Launcher");
            // Exit is required because Window_Closing cancels every close.
            Environment.Exit(0);
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Any state change, including restore or maximize, is forced back to minimized.
            WindowState = WindowState.Minimized;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
        }
    }
}
