/*
 * Maps a configured key to a data extractor or to a scan-move service that wraps an upload setting
 * and a per-file process callback. Both switches accept the same two keys and throw
 * ArgumentException for any other key. A new key therefore needs a case in both methods.
 */
using System;
using System.IO;
using PrinoVan.Model;
using PrinoVan.Service.UploadServiceHelper;
using PrinoVan.Service.UploadServiceHelper.Results;

namespace PrinoVan.DataExtractor
{
    public static class DataExtractorFactory
    {
        public static DataExtractor GetDataExtractor(string key)
        {
            switch (key)
            {
                case "NONE":
                    return new NoneDataExtractor();
                case "BMWAIR":
                    return new IxvivanAirDataExtractor();
                default:
                    throw new ArgumentException($"Key {key} is not a valid data extractor");
            }
        }

        /// <summary>
        /// The key is read from uploadSetting.DataExtractor, so the empty extractor's key yields a
        /// FileScanMoveService and the other key yields a FolderScanMoveService.
        /// </summary>
        public static AbstractScanMoveService GetScanMoveService(
            UploadSetting uploadSetting, 
            Func<DirectoryInfo, FileInfo, System.Threading.Tasks.Task<FileProcessResult>> processAction, 
            TimeSpan? fileUseDelay = null)
        {
            switch (uploadSetting.DataExtractor)
            {
                case "NONE":
                    return new FileScanMoveService(uploadSetting, processAction, fileUseDelay);
                case "BMWAIR":
                    return new FolderScanMoveService(uploadSetting, processAction, fileUseDelay);
                default:
                    throw new ArgumentException($"Key {uploadSetting.DataExtractor} is not a valid scan move service");
            }

        }
    }
}
