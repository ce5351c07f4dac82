using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using PrinoVan.Enums;

namespace PrinoVan.Utils
{
    /// <summary>
    /// Log files: ProgramData\bravera GmbH\CATClient\Logs (DebugLogs with a debugger) \&lt;log type&gt;\cat-client-log-&lt;domain&gt;-&lt;user&gt;-&lt;date&gt;.txt
    /// </summary>
    public static class LogFileManager
    {
        private const int MAX_LOG_FILE_AGE_DAYS = 30;

        /// <summary>
        /// The mode this process runs in; chooses the log folder.
        /// </summary>
        public static LogType CurrentLogType { get; set; } = LogType.UI;

        /// <summary>
        /// Today's log file of the current log type. Its folder is created.
        /// </summary>
        public static string LogFilePath
        {
            get
            {
                string folder = GetLogFolder(CurrentLogType);
                Directory.CreateDirectory(folder);
                string date = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return Path.Combine(folder, $"cat-client-log-{Environment.UserDomainName}-{Environment.UserName}-{date}.txt");
            }
        }

        private static string[] LogBaseFolders => new[] { GetLogBaseFolder(false), GetLogBaseFolder(true) };

        private static string GetLogBaseFolder(bool debug) =>
            Path.Combine(MiscUtils.GetConfigPathProgramData(), debug ? "DebugLogs" : "Logs");

        public static string GetLogFolder(LogType logType) =>
            Path.Combine(GetLogBaseFolder(Debugger.IsAttached), logType.ToString());

        /// <summary>
        /// Deletes log files older than <see cref="MAX_LOG_FILE_AGE_DAYS"/> days in every log folder.
        /// </summary>
        public static void CleanupLogFolders()
        {
            DateTime deleteBefore = DateTime.Now.AddDays(-MAX_LOG_FILE_AGE_DAYS);
            foreach (string baseFolder in LogBaseFolders.Where(Directory.Exists))
            {
                foreach (string file in Directory.EnumerateFiles(baseFolder, "*", SearchOption.AllDirectories).ToArray())
                {
                    if (File.GetLastWriteTime(file) >= deleteBefore)
                    {
                        continue;
                    }

                    try
                    {
                        File.Delete(file);
                        Debug.WriteLine($"Deleted old log file: {file}");
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        Debug.WriteLine($"Could not delete old log file {file}: {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Log folders are created by whichever user runs first (service, task scheduler, user); let every user write to them.
        /// </summary>
        public static void GiveEveryoneFullAccessToLogDirectories()
        {
            foreach (string baseFolder in LogBaseFolders.Where(Directory.Exists))
            {
                MiscUtils.GiveEveryoneFullAccessToDirectory(baseFolder);
                foreach (string folder in Directory.EnumerateDirectories(baseFolder, "*", SearchOption.AllDirectories))
                {
                    MiscUtils.GiveEveryoneFullAccessToDirectory(folder);
                }
            }
        }

        public static void OpenLogFolder(LogType logType)
        {
            string folder = GetLogFolder(logType);
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = false })?.Dispose();
        }

        public static void OpenLatestLogFile(LogType logType)
        {
            string folder = GetLogFolder(logType);
            string latest = Directory.Exists(folder)
                ? new DirectoryInfo(folder).EnumerateFiles("*.txt").OrderByDescending(x => x.LastWriteTime).FirstOrDefault()?.FullName
                : null;

            if (latest == null)
            {
                MessageBox.Show($"No log file found in \"{folder}\"", "No log file", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Process.Start(new ProcessStartInfo(latest) { UseShellExecute = true })?.Dispose();
        }
    }
}
