/*
 * Processes files anywhere under a folder whose write time is newer than a persisted ChangeTime,
 * without moving them. Scan groups eligible files by write time and waits until each group can be
 * opened exclusively. It then hands the files to processAction and, after each group, advances
 * ChangeTime and writes it to .cat-state.json in the source folder. The state file is read once in
 * the constructor, and only ChangeTime is serialized because the class opts in per member.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrinoVan.Model;
using PrinoVan.Service.UploadServiceHelper.Results;
using Newtonsoft.Json;
using Polly;

namespace PrinoVan.Service.UploadServiceHelper
{
    [JsonObject(MemberSerialization.OptIn)]
    public class FolderScanModifiedService
    {
        public const string STATE_FILENAME = ".cat-state.json";

        private TimeSpan fileUseDelay;
        private string sourcePath;
        private string searchRegex;

        private DateTime changeTime;

        [JsonProperty]
        public DateTime ChangeTime
        {
            get { return changeTime; }
            set { changeTime = value; }
        }

        private Func<System.IO.FileInfo, Task> processAction;

        /// <summary>
        /// ChangeTime starts at the current time and is replaced by the saved value if a state file
        /// exists, so on a first run only files written after construction are picked up.
        /// </summary>
        public FolderScanModifiedService(string sourcePath, string searchRegex, Func<System.IO.FileInfo, Task> processAction, TimeSpan? fileUseDelay = null)
        {
            this.sourcePath = sourcePath;
            this.searchRegex = searchRegex;
            this.ChangeTime = DateTime.Now;

            this.processAction = processAction;

            this.fileUseDelay = fileUseDelay ?? TimeSpan.FromSeconds(30);

            LoadState();
        }

        /// <summary>
        /// Load state
        /// </summary>
        protected void LoadState()
        {
            var stateFilePath = System.IO.Path.Combine(sourcePath, STATE_FILENAME);

            if (System.IO.File.Exists(stateFilePath))
            {
                using (var stateFile = new System.IO.StreamReader(stateFilePath, System.Text.Encoding.UTF8))
                {
                    JsonConvert.PopulateObject(stateFile.ReadToEnd(), this);
                }
            }
        }

        /// <summary>
        /// Save state to disk
        /// </summary>
        protected void SaveState()
        {
            var stateFilePath = System.IO.Path.Combine(sourcePath, STATE_FILENAME);

            using (var stateFile = new System.IO.StreamWriter(stateFilePath, false, System.Text.Encoding.UTF8))
            {
                stateFile.Write(JsonConvert.SerializeObject(this));
            }
        }

        /// <summary>
        /// Unlike AbstractScanMoveService.Run, this waits after every scan, successful or not.
        /// Exceptions, including cancellation during Scan, are only written to the debug output.
        /// </summary>
        public async Task Run(CancellationToken ct, TimeSpan? sleepInterval = null)
        {
            try
            {
                await Scan(ct);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }
            try
            {
                await Task.Delay(sleepInterval ?? TimeSpan.FromMinutes(1), ct);
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// Opening with FileShare.None throws an IOException while another process has the file
        /// open. The stream is closed at once, since only the exception matters.
        /// </summary>
        protected void CheckFileReadable(System.IO.FileInfo file)
        {
            System.IO.FileStream fs = null;

            try
            {
                fs = file.Open(System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// Scan the directory for files and process them
        /// </summary>
        private async Task Scan(CancellationToken ct)
        {
            var files = new System.Collections.Generic.Dictionary<DateTime, System.Collections.Generic.List<System.IO.FileInfo>>();
            var now = DateTime.Now;
            var firstSkippedWriteTime = DateTime.MaxValue; // files from here on wait, so that ChangeTime does not pass a skipped file

            foreach (var f in System.IO.Directory.EnumerateFiles(sourcePath, "*.*", System.IO.SearchOption.AllDirectories))
            {
                var fi = new System.IO.FileInfo(f);
                if (fi.Name.StartsWith(".")) // ignore files starting with `.`, these are reserved for state etc..
                    continue;

                var relativePath = f.Substring(sourcePath.Length);

                if (!String.IsNullOrEmpty(searchRegex) && !System.Text.RegularExpressions.Regex.IsMatch(relativePath, searchRegex))
                {
                    continue;
                }

                // A newer file qualifies only if it has not been accessed within fileUseDelay.
                // Newer files that fail this test lower firstSkippedWriteTime to the earliest such
                // write time.
                if (fi.LastWriteTime > this.ChangeTime && fi.LastAccessTime <= now - fileUseDelay)
                {
                    if (!files.ContainsKey(fi.LastWriteTime))
                        files[fi.LastWriteTime] = new System.Collections.Generic.List<System.IO.FileInfo>();

                    files[fi.LastWriteTime].Add(fi);
                }
                else if (fi.LastWriteTime > this.ChangeTime && fi.LastWriteTime < firstSkippedWriteTime)
                {
                    firstSkippedWriteTime = fi.LastWriteTime;
                }
            }

            // Only groups older than the first skipped file run, oldest first. Example: with
            // ChangeTime 10:00, idle files at 10:05 and 10:15 and a recently accessed one at
            // 10:10, only 10:05 runs and ChangeTime becomes 10:05. Both remaining files come up in
            // a later scan.
            foreach (var writeTime in files.Keys.Where(t => t < firstSkippedWriteTime).OrderBy(t => t))
            {
                // A group is retried up to 100 times, 30 seconds apart, while any of its files
                // raises an IOException. The synchronous policy blocks the thread during these
                // waits, and cancellation is not retried.
                Policy
                    .Handle<System.IO.IOException>()
                    .WaitAndRetry(
                        100,
                        (retryCount) => TimeSpan.FromMilliseconds(30000),
                        (ex, timeSpan) =>
                        {
                            Debug.WriteLine(string.Format("Error accessing file: {0}, sleeping: {1}", ex, timeSpan));
                        }
                     )
                    .Execute((cToken) =>
                    {
                        foreach (var fi in files[writeTime])
                        {
                            cToken.ThrowIfCancellationRequested();
                            CheckFileReadable(fi);
                        }
                    }, ct);

                foreach (var fi in files[writeTime])
                {
                    Debug.WriteLine(string.Format("Processing {0}: {1}", writeTime, fi.FullName));
                    await this.processAction(fi);
                    Debug.WriteLine("Done " + fi.FullName);
                }
                // move time here, so that if something fails
                // halfway, it will continue where it left!
                ChangeTime = writeTime;
                SaveState();
            }
        }
    }
}
