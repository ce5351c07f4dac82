using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PrinoVan.Model;
using PrinoVan.Service.UploadServiceHelper;

namespace PrinoVan.Service.ServerArchiveService
{
    /// <summary>
    /// Archives the files of each server archive setting's target path on the server: once a day, when its daily execution time
    /// has passed, the files written since its last execution are uploaded with its interface token.
    /// </summary>
    public static class ServerArchiver
    {
        public static async Task Start()
        {
            var now = DateTime.Now;
            foreach (var setting in Setting<ServerArchiveSetting>.Instances.Items.ToArray())
            {
                if (!IsDue(setting, now))
                {
                    Debug.WriteLine($"Server archive of \"{setting.TargetPath}\" not due. Last execution: {setting.LastExecution}");
                    continue;
                }

                try
                {
                    var files = GetDueFiles(setting, now);
                    Debug.WriteLine($"Server archive of \"{setting.TargetPath}\": {files.Length} files due. Last execution: {setting.LastExecution}");
                    if (await ArchiveFiles(setting, files))
                    {
                        setting.LastExecution = now;
                        ServerArchiveSetting.SaveLastExecutions();
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error archiving \"{setting.TargetPath}\": {ex}");
                }
            }
        }

        /// <summary>
        /// Due if the last execution was before the latest passed daily execution time.
        /// </summary>
        public static bool IsDue(ServerArchiveSetting setting, DateTime now)
        {
            var executionToday = now.Date + setting.DailyExecutionTime;
            var lastDueExecution = now >= executionToday ? executionToday : executionToday.AddDays(-1);
            return setting.LastExecution < lastDueExecution;
        }

        /// <summary>
        /// The files of the target path and its subfolders written after the last execution and not after <paramref name="now"/>, oldest first.
        /// </summary>
        public static FileInfo[] GetDueFiles(ServerArchiveSetting setting, DateTime now)
        {
            return new DirectoryInfo(setting.TargetPath).EnumerateFiles("*", SearchOption.AllDirectories)
                .Where(x => x.LastWriteTime > setting.LastExecution && x.LastWriteTime <= now)
                .OrderBy(x => x.LastWriteTime)
                .ToArray();
        }

        private static async Task<bool> ArchiveFiles(ServerArchiveSetting setting, FileInfo[] files)
        {
            if (!await UploadService.CheckAuth(setting.InterfaceToken))
            {
                Debug.WriteLine("Interface-Token is invalid.");
                return false;
            }

            var uri = UploadService.GetOdooUri(setting.InterfaceToken, UploadService.URL_POSTFIX_UPLOAD);
            foreach (var file in files)
            {
                var resultUri = await UploadService.UploadFile(file.FullName, uri);
                if (resultUri == null || !Regex.IsMatch(resultUri.ToString(), UploadService.URL_PATTERN_DONE))
                {
                    Debug.WriteLine($"Error archiving: {file.FullName}, {resultUri}");
                    return false;
                }
                Debug.WriteLine("Archived: " + file.FullName);
            }
            return true;
        }
    }
}
