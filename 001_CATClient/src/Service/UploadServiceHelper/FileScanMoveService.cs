/*
 * Handles the files lying directly in the source folder one at a time, oldest write time first,
 * passing each to BackgroundService.HandleFile. The write time of each newly handled file is
 * recorded as the last upload timestamp, and a handler can stop the whole configuration early.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrinoVan.Model;
using PrinoVan.Service.UploadServiceHelper.Results;

namespace PrinoVan.Service.UploadServiceHelper
{
    public class FileScanMoveService : AbstractScanMoveService
    {
        public FileScanMoveService(UploadSetting uploadSetting, Func<System.IO.DirectoryInfo, System.IO.FileInfo, Task<FileProcessResult>> processAction, TimeSpan? fileUseDelay = null)
            : base(uploadSetting, processAction, fileUseDelay)
        {
        }

        protected override async Task<ScanResult> Scan(CancellationToken ct)
        {
            var alreadyProcessedFileCount = 0;
            var lastProgressReport = 0;
            var currentFileIndex = 0;

            var files = new System.IO.DirectoryInfo(UploadSetting.SourcePath).EnumerateFiles(UploadSetting.WindowsFilePattern, System.IO.SearchOption.TopDirectoryOnly).ToList();
            // Sorting by LastWriteTimeUtc in ascending order means the saved timestamp never
            // decreases during a scan.
            files.Sort((x, y) => x.LastWriteTimeUtc.CompareTo(y.LastWriteTimeUtc));
            Debug.WriteLine($"Found {files.Count:N0} files");
            foreach (var file in files)
            {
                FileHandleResult result;
                try
                {
                    result = await BackgroundService.HandleFile(file, UploadSetting, ProcessAction, ct);
                }
                catch (Exception ex)
                {
                    // A file whose handling throws is logged and skipped, and it is not counted in
                    // currentFileIndex.
                    Debug.WriteLine("Could not access file: " + file.FullName + ": " + ex.Message);
                    continue;
                }

                if (result.StopUploadOfThisConfiguration)
                {
                    // Stopping returns ScanResult(true) at once. The remaining files are left for
                    // a later scan, and the timestamp stays at the last handled file.
                    return new ScanResult(true);
                }

                if (result.IsFileAlreadyProcessed)
                {
                    alreadyProcessedFileCount++;
                }
                else
                {
                    // make sure files are uploaded chronologically! (WB-49)
                    UploadSetting.LastUploadTimestamp = file.LastWriteTimeUtc;
                    // The timestamp is saved after every file, so an interrupted scan keeps the
                    // progress made so far.
                    UploadSetting.SaveLastUploadTimestamps();
                }

                currentFileIndex++;
                // In debug mode, a progress line is written each time 100 more files have been
                // handled, for example at 100, 200 and 300.
                if (currentFileIndex - lastProgressReport >= 100 && Configuration.Instance.EnableDebugMode)
                {
                    Debug.WriteLine($"File Upload progress ({UploadSetting.SourcePath}): {currentFileIndex} files handled");
                    lastProgressReport = currentFileIndex;
                }
            }

            // The count of already processed files is reported only when files are not moved.
            if (UploadSetting.DontMoveFiles && alreadyProcessedFileCount > 0)
            {
                Debug.WriteLine($"Ignored {alreadyProcessedFileCount} files because Archive is not set or Last Write Timestamp is too old (file has already been processed)");
            }

            return new ScanResult(false);
        }
    }
}
