/*
 * Treats each subfolder directly under the source folder as one package. Its matching files are
 * waited on until readable and passed one by one to ProcessAction. The whole subfolder is then
 * moved into the processed folder unless moving is disabled. When moving is disabled,
 * MiscUtils.GetIsArchive selects the files still to process, and the flag is cleared once a file
 * has been processed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrinoVan.Model;
using PrinoVan.Service.UploadServiceHelper.Results;
using PrinoVan.Utils;
using Polly;

namespace PrinoVan.Service.UploadServiceHelper
{
    public class FolderScanMoveService : AbstractScanMoveService
    {
        public FolderScanMoveService(UploadSetting uploadSetting, Func<DirectoryInfo, FileInfo, Task<FileProcessResult>> processAction, TimeSpan? fileUseDelay = null)
            : base(uploadSetting, processAction, fileUseDelay)
        {
        }

        protected override async Task<ScanResult> Scan(CancellationToken ct)
        {
            var alreadyProcessedFileCount = 0;

            var directories = Directory.GetDirectories(UploadSetting.SourcePath, "*.*", SearchOption.TopDirectoryOnly);
            Debug.WriteLine($"Found {directories.Length:N0} directories");
            foreach (var dir in directories)
            {
                // Trailing backslashes and spaces are trimmed first, because Path.GetFileName
                // returns an empty string for a path ending in a separator.
                var dirPath = dir.TrimEnd('\\', ' ');
                Debug.WriteLine("Processing directory: " + dirPath);
                var dirName = Path.GetFileName(dirPath);
                // The temp check is case-insensitive and matches anywhere in the name, so Temp,
                // MyTemp and Temporary are all skipped.
                if (dirName.StartsWith(".") || dirName.ToLower().Contains("temp")) // ignore directories starting with `.`, these are reserved for state etc..
                    continue;

                var files = Directory.EnumerateFiles(dirPath, UploadSetting.WindowsFilePattern, System.IO.SearchOption.AllDirectories)
                                  .Where(f =>
                {
                    // The +1 drops the separator after SourcePath, so for source C:\in and file
                    // C:\in\job1\a.pdf the regex sees job1\a.pdf.
                    var relativePath = f.Substring(UploadSetting.SourcePath.Length + 1);
                    return string.IsNullOrEmpty(UploadSetting.FilePatternRegex)
                        || System.Text.RegularExpressions.Regex.IsMatch(relativePath, UploadSetting.FilePatternRegex);
                }).ToList();

                // Every file of the folder must pass BackgroundService.CheckFileReadable before
                // any is processed. An IOException restarts the check of the whole list, up to 100
                // times and 30 seconds apart.
                Policy
                    .Handle<IOException>()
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
                        foreach (var f in files)
                        {
                            cToken.ThrowIfCancellationRequested();
                            BackgroundService.CheckFileReadable(f, UploadSetting.DontMoveFiles);
                        }
                    }, ct);

                // A folder without matching files is only logged and left in place.
                if (files.Count == 0)
                {
                    Debug.WriteLine("No matching file found in directory: " + dirPath);
                    continue;
                }

                bool moveDirectory = true;
                foreach (var f in files)
                {
                    // With moving disabled, files for which GetIsArchive returns false count as
                    // already processed and are skipped.
                    if (UploadSetting.DontMoveFiles && !MiscUtils.GetIsArchive(f))
                    {
                        alreadyProcessedFileCount++;
                        continue;
                    }

                    var fi = new FileInfo(f);

                    Debug.WriteLine("Processing file: " + fi.FullName);
                    var result = await ProcessAction(new DirectoryInfo(UploadSetting.SourcePath), fi);
                    if (result.StopUploadOfThisConfiguration)
                    {
                        // Stopping returns at once without moving this folder or visiting the
                        // remaining ones.
                        return new ScanResult(true);
                    }

                    // if one file is problematic we won't move the whole package
                    if (!result.ShouldMove)
                    {
                        // Breaking also leaves the remaining files unprocessed. With moving
                        // enabled the folder stays in place, so a later scan processes all of its
                        // files again.
                        moveDirectory = false;
                        break;
                    }

                    Debug.WriteLine("Done processing " + fi.FullName);

                    if (UploadSetting.DontMoveFiles)
                    {
                        // Clearing the flag makes later scans skip this file.
                        MiscUtils.SetIsArchive(f, false);
                    }
                }

                if (!UploadSetting.DontMoveFiles && moveDirectory)
                {
                    // move already processed directory into processed folder
                    var processedTargetPath = Path.Combine(UploadSetting.ProcessedTargetPath, dirName);
                    Debug.WriteLine("Moving processed directory " + dirPath + " to " + processedTargetPath);
                    // The folder lands under ProcessedTargetPath with its own name, for example
                    // C:\done\job1. NestWithWriteTimestamp is passed through to
                    // BackgroundService.MoveDirectory.
                    BackgroundService.MoveDirectory(dirPath, processedTargetPath, UploadSetting.NestWithWriteTimestamp);
                }
            }

            if (UploadSetting.DontMoveFiles && alreadyProcessedFileCount > 0)
            {
                Debug.WriteLine($"Ignored {alreadyProcessedFileCount} files because Archive is not set (file has already been processed)");
            }

            return new ScanResult(false);
        }
    }
}
