/*
 * Base for the upload scanners. The constructor validates the folder settings and stores the
 * per-file action, and subclasses implement Scan. Run wraps a single Scan call, so a failure is
 * reported and followed by a pause instead of propagating.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PrinoVan.Model;
using PrinoVan.Service.UploadServiceHelper.Results;
using Microsoft.AppCenter.Crashes;

namespace PrinoVan.Service.UploadServiceHelper
{
    public abstract class AbstractScanMoveService
    {
        /// <summary>
        /// Scan the directory for new files/directories and process them
        /// </summary>
        protected abstract Task<ScanResult> Scan(CancellationToken ct);

        public UploadSetting UploadSetting { get; private set; }

        public TimeSpan FileUseDelay { get; private set; }

        public Func<System.IO.DirectoryInfo, System.IO.FileInfo, Task<FileProcessResult>> ProcessAction { get; private set; }

        /// <summary>
        /// FileUseDelay defaults to 30 seconds. When files are moved, the processed folder may not
        /// equal or lie inside the source folder. Both full paths get a trailing separator and are
        /// compared case-insensitively, so source C:\data with target C:\data\done throws, while
        /// C:\database does not.
        /// </summary>
        public AbstractScanMoveService(UploadSetting uploadSetting, Func<System.IO.DirectoryInfo, System.IO.FileInfo, Task<FileProcessResult>> processAction, TimeSpan? fileUseDelay = null)
        {
            UploadSetting = uploadSetting;
            ProcessAction = processAction;
            FileUseDelay = fileUseDelay ?? TimeSpan.FromSeconds(30);

            if (!UploadSetting.DontMoveFiles && (System.IO.Path.GetFullPath(UploadSetting.ProcessedTargetPath) + System.IO.Path.DirectorySeparatorChar).StartsWith(System.IO.Path.GetFullPath(UploadSetting.SourcePath).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Target dir for processed files {UploadSetting.ProcessedTargetPath} is contained in source path {UploadSetting.SourcePath}");
            }

            if (!UploadSetting.DontMoveFiles)
            {
                System.IO.Directory.CreateDirectory(UploadSetting.ProcessedTargetPath);
            }
        }

        /// <summary>
        /// A successful scan returns its result at once. Only after an exception, which is sent to
        /// App Center Crashes and the debug output, does it wait sleepInterval (default one minute)
        /// and return ScanResult(false). Cancelling ct ends that wait without an exception.
        /// </summary>
        public async Task<ScanResult> Run(CancellationToken ct, TimeSpan? sleepInterval = null)
        {
            try
            {
                return await Scan(ct);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                Debug.WriteLine(ex.ToString());
            }
            try
            {
                await Task.Delay(sleepInterval ?? TimeSpan.FromMinutes(1), ct);
            }
            catch (TaskCanceledException)
            {
            }
            return new ScanResult(false);
        }
    }
}
