/*
 * Checks an XML appcast for a newer build of a target executable, then downloads the installer it
 * names to the temp folder and launches it. CheckAndInstallUpdate runs one pass. CheckUpdate reads
 * the installed assembly version, can check write permission, fetches the feed and compares
 * versions. DownloadUpdate then starts an asynchronous WebClient download, and its completion
 * handler waits for the target to exit, starts the installer and completes the task.
 * RunInBackground and StopBackground manage a single process-wide loop that repeats the pass, and
 * the download state is static, so every instance shares it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using AutoUpdater.Net.Model;

namespace AutoUpdater.Net
{
    public class Updater
    {
        /// <summary>
        /// Shared by RunInBackground and StopBackground. It is null whenever no background loop has
        /// been started or the last one was stopped.
        /// </summary>
        protected static CancellationTokenSource backgroundCts;

        public string AppCastUrlTemplate { get; protected set; }

        public string ApplicationExePath { get; protected set; }

        public string UpdaterParameters { get; protected set; }

        public bool CheckIsRunning { get; protected set; }

        public bool CheckIsWritable { get; protected set; }

        /// <summary>
        /// Receives whether an update is available and returns whether to install it. It is called
        /// on every pass, even when no update exists. When it is null, an available update is
        /// always installed.
        /// </summary>
        public Func<bool, Task<bool>> UpdateAvailableAction { get; protected set; }

        /// <summary>
        /// Invoked right after the installer process starts. The parameterless constructor sets it
        /// to end this process.
        /// </summary>
        public Func<Task> UpdateStartedAction { get; protected set; }

        /// <summary>
        /// Non-null while a background loop exists. RunInBackground refuses to start a second one
        /// until StopBackground clears it.
        /// </summary>
        public static Task BackgroundUpdateTask { get; private set; }

        /**
         * Run the Update check and install in a background task
         * 
         * This can be stopped by static StopBackground()
         */
        public static void RunInBackground(Updater updater, TimeSpan? interval = null, bool checkOnStart = false)
        {
            if (BackgroundUpdateTask != null)
            {
                throw new InvalidOperationException("Updater background task already set");
            }

            // With no interval given, the check repeats every 2 hours.
            interval = interval ?? new TimeSpan(2, 0, 0); // default
            backgroundCts = new CancellationTokenSource();
            // Passing the token to Task.Run also cancels the task outright if cancellation happens
            // before it starts running.
            BackgroundUpdateTask = Task.Run(async () =>
            {
                Debug.WriteLine($"Background updater starting, interval: {interval}");

                while (!backgroundCts.IsCancellationRequested)
                {
                    try
                    {
                        // When checkOnStart is false, the first iteration only waits. Setting it
                        // to true below makes every later iteration check before it waits.
                        if (checkOnStart)
                        {
                            Debug.WriteLine($"Background updater checking for update");
                            try
                            {
                                await updater.CheckAndInstallUpdate();
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine($"Error checking/installing update: {ex}");
                            }
                        }
                        checkOnStart = true;

                        // Cancellation makes the delay throw TaskCanceledException. That exception
                        // is swallowed below, and the loop condition then ends the loop.
                        await Task.Delay(interval.Value, backgroundCts.Token);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is only logged, so the loop keeps running on its
                        // interval.
                        Debug.WriteLine($"Background updater: {ex.Message} at\n{ex.StackTrace}");
                    }
                }
                Debug.WriteLine($"Background updater finished");
            }, backgroundCts.Token);
        }

        /**
         * Stop the Background updater (if running)
         */
        public static async Task StopBackground()
        {
            if (backgroundCts == null || BackgroundUpdateTask == null)
            {
                Debug.WriteLine($"Background updater stopping: not running");
                return;
            }

            Debug.WriteLine($"Background updater stopping");
            try
            {
                if (!backgroundCts.IsCancellationRequested)
                {
                    backgroundCts.Cancel();
                }

                // If the task was cancelled before it started, awaiting it throws
                // TaskCanceledException, which is ignored here.
                await BackgroundUpdateTask;
            }
            catch (TaskCanceledException)
            {
            }
            finally
            {
                // Clearing both fields lets RunInBackground be called again after a stop.
                BackgroundUpdateTask = null;
                backgroundCts = null;
            }
            Debug.WriteLine($"Background updater stopped");
        }

        public Updater()
        {
            // Argument 0 is the program itself. Arguments 1, 2 and 3 supply the appcast URL, the
            // application path and the installer parameters, and any that are missing fall back to
            // application settings.
            AppCastUrlTemplate = Environment.GetCommandLineArgs().Length >= 2 ? Environment.GetCommandLineArgs()[1] : Properties.Settings.Default.AppCastUrl;
            ApplicationExePath = GetApplicationExePath();
            UpdaterParameters = GetUpdaterParameters();
            CheckIsRunning = true;
            CheckIsWritable = true;
            // Exits this process as soon as the installer has started. The return below is never
            // reached.
            UpdateStartedAction = () =>
            {
                Environment.Exit(0);
                return Task.FromResult(true);
            };
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one leaves the running-process wait off by
        /// default. Without an explicit path, it targets the current process's executable.
        /// </summary>
        public Updater(string appCastUrlTemplate, string updaterParameters, bool checkIsWritable, Func<bool, Task<bool>> updateAvailableAction = null, Func<Task> updateStartedAction = null, string applicationExePath = null, bool checkIsRunning = false)
        {
            AppCastUrlTemplate = appCastUrlTemplate;
            UpdaterParameters = updaterParameters;
            if (applicationExePath != null)
            {
                ApplicationExePath = applicationExePath;
            }
            else
            {
                using (var process = Process.GetCurrentProcess())
                {
                    ApplicationExePath = process.MainModule.FileName;
                }
            }
            CheckIsRunning = checkIsRunning;
            CheckIsWritable = checkIsWritable;
            UpdateAvailableAction = updateAvailableAction;
            UpdateStartedAction = updateStartedAction;
        }

        /// <summary>
        /// Check for update and install if available
        /// </summary>
        /// <returns>Returns true if update available and installed.</returns>
        public async Task<bool> CheckAndInstallUpdate()
        {
            try
            {
                // The version check and feed request run synchronously on the calling thread. Only
                // the download is asynchronous.
                var updateInfo = CheckUpdate();
                Debug.WriteLine($"Update check result: " +
                    $"{(updateInfo.IsUpdateAvailable ? "UPDATE AVAILABLE" : "NO UPDATE AVAILABLE")}, " +
                    $"{updateInfo.InstalledVersion} -> {updateInfo.CurrentVersion}\n" +
                    $"{updateInfo.DownloadURL}");

                bool installUpdate = true;
                if (UpdateAvailableAction != null)
                {
                    installUpdate = await UpdateAvailableAction(updateInfo.IsUpdateAvailable);
                }

                // An update is installed only when the feed has a newer version and the callback
                // (if any) agreed. The returned task completes once the installer has been
                // started.
                if (updateInfo.IsUpdateAvailable && installUpdate)
                {
                    await DownloadUpdate(updateInfo);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and reported as false, including network, XML,
                // version-parsing and download errors.
                Debug.WriteLine("Error checking for update:");
                Debug.WriteLine(ex.ToString());
            }

            return false;
        }
        
        public bool GetIsApplicationWritable()
        {
            // Collects both explicit and inherited rules for the file, with identities expressed
            // as SIDs so they can be compared with the user's SID and group SIDs.
            var rules = File.GetAccessControl(ApplicationExePath).GetAccessRules(true, true, typeof(SecurityIdentifier));
            
            IdentityReferenceCollection groups = WindowsIdentity.GetCurrent().Groups;
            string sidCurrentUser = WindowsIdentity.GetCurrent().User.Value;

            // A deny wins. Any deny of WriteData that applies to the user or one of their groups
            // returns false, even if an allow rule also exists.
            if (rules.OfType<FileSystemAccessRule>().Any(r =>
                (groups.Contains(r.IdentityReference) || r.IdentityReference.Value == sidCurrentUser) &&
                r.AccessControlType == AccessControlType.Deny &&
                (r.FileSystemRights & FileSystemRights.WriteData) == FileSystemRights.WriteData))
                return false;

            // Requires at least one allow rule for WriteData that applies to the user or a group.
            // A file with no such rule counts as not writable.
            return rules.OfType<FileSystemAccessRule>().Any(r =>
                (groups.Contains(r.IdentityReference) || r.IdentityReference.Value == sidCurrentUser) &&
                r.AccessControlType == AccessControlType.Allow &&
                (r.FileSystemRights & FileSystemRights.WriteData) == FileSystemRights.WriteData);
        }

        private string GetAppCastUrl(Version installedVersion)
        {
            // Add Version and Computer ID to appcast URL for logging
            string appCastUrl = AppCastUrlTemplate;

            if (appCastUrl.Contains("###"))
            {
                // Hide ### indicator
                appCastUrl = appCastUrl.Replace("###", "");

                // Append update query string
                appCastUrl += $"?v={installedVersion}";

                // Append client ID
                appCastUrl += $"&s={Environment.MachineName}";

                // Append Machine|Domain|Username|OS Version
                appCastUrl += $"|{Environment.UserDomainName}";
                appCastUrl += $"|{Environment.UserName}";
                appCastUrl += $"|{Environment.OSVersion}";
            }

            return appCastUrl;
        }

        public static string GetCurrentExePath()
        {
            using (var process = Process.GetCurrentProcess())
            {
                return process.MainModule.FileName;
            }
        }

        private static string GetApplicationExePath()
        { 
            // A relative path is resolved against the app's base directory. For example, app.exe
            // becomes BaseDirectory plus app.exe.
            string application = Environment.GetCommandLineArgs().Length >= 3 ? Environment.GetCommandLineArgs()[2] : Properties.Settings.Default.ApplicationExePath;
            if (Path.IsPathRooted(application))
            {
                return application;
            }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, application);
        }

        private static string GetUpdaterParameters()
        {
            return Environment.GetCommandLineArgs().Length >= 4 ? Environment.GetCommandLineArgs()[3] : Properties.Settings.Default.UpdaterParameters;
        }

        public UpdateInfo CheckUpdate()
        {
            // The installed version comes from the target's assembly metadata, so the target must
            // be a .NET assembly or this call throws.
            UpdateInfo updateInfo = new UpdateInfo { InstalledVersion = AssemblyName.GetAssemblyName(ApplicationExePath).Version };

            if (CheckIsWritable)
            {
                if (!GetIsApplicationWritable())
                {
                    Debug.WriteLine($"WARNING: Skipping update check as permissions don't allow writing to application {ApplicationExePath}");
                    // When the file can't be written, the method returns without contacting the
                    // server. CurrentVersion stays unset and no update is reported.
                    return updateInfo;
                }
                Debug.WriteLine($"Updater: OK, permissions allow writing to application {ApplicationExePath}");
            }

            string appCastUrl = GetAppCastUrl(updateInfo.InstalledVersion);
            Debug.WriteLine($"Checking for updates at {appCastUrl}");

            WebRequest webRequest = WebRequest.Create(appCastUrl);
            // NoCacheNoStore forces a fresh fetch, so a cached copy of the feed can't hide a new
            // release.
            webRequest.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            using WebResponse webResponse = webRequest.GetResponse();
            var webStream = webResponse.GetResponseStream();

            XmlDocument xmlDocument = new XmlDocument();
            // With no resolver, the parser does not fetch external DTDs or entities that the feed
            // references.
            xmlDocument.XmlResolver = null;
            if (webStream != null)
            {
                xmlDocument.Load(webStream);
            }

            // The XPath "item" is evaluated from the document node, so it matches only a root
            // element named item.
            var itemNodeList = xmlDocument.SelectNodes("item");
            if (itemNodeList != null)
            {
                foreach (XmlNode itemNode in itemNodeList)
                {
                    XmlNode currentVersionNode = itemNode.SelectSingleNode("version");

                    if (currentVersionNode != null)
                    {
                        // Malformed version text throws here, and that error aborts the whole
                        // check.
                        updateInfo.CurrentVersion = new Version(currentVersionNode.InnerText);
                    }
                    else
                    {
                        // An item without a version is skipped, which leaves CurrentVersion null
                        // and so reports no update.
                        continue;
                    }

                    XmlNode titleNode = itemNode.SelectSingleNode("title");
                    updateInfo.Title = titleNode != null ? titleNode.InnerText : "";

                    XmlNode changelogNode = itemNode.SelectSingleNode("changelog");
                    updateInfo.ChangelogURL = changelogNode != null ? new Uri(changelogNode.InnerText) : null;

                    XmlNode urlNode = itemNode.SelectSingleNode("url");
                    updateInfo.DownloadURL = urlNode != null ? new Uri(urlNode.InnerText) : null;

                    // A 64-bit process uses url64 when it is present and non-empty. Otherwise it
                    // keeps url.
                    if (Environment.Is64BitProcess)
                    {
                        // 64-bit: Override 
                        XmlNode url64Node = itemNode.SelectSingleNode("url64");
                        string url64 = url64Node != null ? url64Node.InnerText : null;

                        if (!string.IsNullOrEmpty(url64))
                        {
                            updateInfo.DownloadURL = new Uri(url64);
                        }
                    }
                }
            }

            if (updateInfo.CurrentVersion == null)
            {
                return updateInfo;
            }

            // The comparison is strictly greater than. An equal or older feed version is not
            // treated as an update.
            if (updateInfo.CurrentVersion > updateInfo.InstalledVersion)
            {
                updateInfo.IsUpdateAvailable = true;
            }

            return updateInfo;
        }

        /// <summary>
        /// These statics are shared by all instances, so only one download can be tracked at a
        /// time.
        /// </summary>
        private static readonly WebClient _webClient = new WebClient();
        private static TaskCompletionSource<bool> downloadTask;
        private static float progressPercentage = 0;

        private static string TempFilePath { get; set; }

        public Task DownloadUpdate(UpdateInfo updateInfo)
        {
            // First, delete any existing download before starting a new one
            TempFilePath = string.Format("{0}{1}", Path.GetTempPath(), Path.GetFileName(updateInfo.DownloadURL.LocalPath));
            if (File.Exists(TempFilePath))
            {
                Debug.WriteLine("Download temp file exists, deleting: " + TempFilePath);
                File.Delete(TempFilePath);
            }

            // Use new file downloaded filename
            Debug.WriteLine("Starting Download, save path: " + TempFilePath);

            // The returned task is completed by OnDownloadComplete, not when DownloadFileAsync
            // returns.
            downloadTask = new TaskCompletionSource<bool>();
            // The handlers are added for each download and removed in OnDownloadComplete, so they
            // do not pile up across downloads.
            _webClient.DownloadProgressChanged += OnDownloadProgressChanged;
            _webClient.DownloadFileCompleted += OnDownloadComplete;
            _webClient.DownloadFileAsync(updateInfo.DownloadURL, TempFilePath);

            return downloadTask.Task;
        }

        private static bool ProgramIsRunning(string fullPath)
        {
            string dirname = Path.GetDirectoryName(fullPath);
            // Finds processes with the same base name whose main module lies under the target's
            // directory.
            string name = Path.GetFileNameWithoutExtension(fullPath).ToLower();
            bool isRunning = false;

            foreach (Process process in Process.GetProcessesByName(name))
            {
                if (process.MainModule.FileName.StartsWith(dirname, StringComparison.InvariantCultureIgnoreCase))
                {
                    isRunning = true;
                    break;
                }
            }

            return isRunning;
        }

        private static void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Log on every 20%
            if (e.ProgressPercentage >= progressPercentage)
            {
                Debug.WriteLine($"Download Progress: {e.BytesReceived}/{e.TotalBytesToReceive} ({e.ProgressPercentage})");
                progressPercentage += 20.0f;
            }
        }

        private async void OnDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            // Taking a local copy means a later DownloadUpdate that replaces the static field
            // can't redirect this completion.
            var completion = downloadTask;
            _webClient.DownloadProgressChanged -= OnDownloadProgressChanged;
            _webClient.DownloadFileCompleted -= OnDownloadComplete;
            if (!e.Cancelled && e.Error == null)
            {
                Debug.WriteLine($"Download complete");

                // Give the program time to exit gracefully
                int runningCount = 0;
                // Polls every 10 seconds while the target is still running, logging on polls 0,
                // 100, 200 and 300. After 361 polls (about an hour), it gives up waiting and
                // starts the installer anyway.
                while (CheckIsRunning && ProgramIsRunning(ApplicationExePath))
                {
                    if (runningCount % 100 == 0)
                    {
                        Debug.WriteLine($"Process is active, waiting {runningCount}: {ApplicationExePath}");
                    }

                    await Task.Delay(new TimeSpan(0, 0, 10)); // 10 seconds
                    runningCount++;
                    if (runningCount > 360) // 1 hour
                    {
                        Debug.WriteLine($"Process still active, aborting: {ApplicationExePath}");
                        break;
                    }
                }

                // Start updater in its own process since it needs to overwrite our main process
                var startInfo = new ProcessStartInfo
                {
                    FileName = TempFilePath,
                    Arguments = UpdaterParameters,
                    UseShellExecute = false
                };
                Debug.WriteLine($"Starting update process: {TempFilePath} {UpdaterParameters}");
                try
                {
                    Process.Start(startInfo);

                    // terminating this process is left to the external downloaded application
                    UpdateStartedAction?.Invoke();
                }
                catch (Exception ex)
                {
                    // A failure to start the installer, or a failure thrown by the action, faults
                    // the task that DownloadUpdate returned.
                    completion.TrySetException(ex);
                }
            }
            else
            {
                Debug.WriteLine($"Download canceled: {e.Error}");
                if (e.Error != null)
                {
                    completion.TrySetException(e.Error);
                }
                else
                {
                    completion.TrySetCanceled();
                }
            }

            // On success this completes the task with true. After a fault or cancellation the task
            // is already completed, so this call has no effect.
            completion.TrySetResult(true);
        }
    }
}
