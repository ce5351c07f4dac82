using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PrinoVan.Utils
{
    /// <summary>
    /// Copies of configuration files taken before they are overwritten: &lt;config folder&gt;\Backups\&lt;file name&gt;.&lt;timestamp&gt;.bak
    /// </summary>
    public static class ConfigurationFilesBackupUtils
    {
        private const string BACKUP_FOLDER_NAME = "Backups";
        private const string BACKUP_EXTENSION = ".bak";
        private const string TIMESTAMP_FORMAT = "yyyyMMdd-HHmmss-fff";
        private const int MAX_BACKUPS_PER_FILE = 10;

        public static void CreateBackup(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                string backupFolder = Path.Combine(Path.GetDirectoryName(path), BACKUP_FOLDER_NAME);
                Directory.CreateDirectory(backupFolder);
                MiscUtils.GiveEveryoneFullAccessToDirectory(backupFolder);

                string timestamp = DateTime.Now.ToString(TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
                string backupPath = Path.Combine(backupFolder, $"{Path.GetFileName(path)}.{timestamp}{BACKUP_EXTENSION}");
                File.Copy(path, backupPath, true);
                MiscUtils.GiveEveryoneFullAccessToFile(backupPath);
                // Each backup folder (ProgramData's and the user's) is kept at the limit as backups are written into it
                CleanupBackups(Path.GetDirectoryName(path));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.WriteLine($"Could not back up \"{path}\": {e.Message}");
            }
        }

        /// <summary>
        /// Keeps the newest <see cref="MAX_BACKUPS_PER_FILE"/> backups of each file in the backup folder of <paramref name="configFolder"/>.
        /// </summary>
        public static void CleanupBackups(string configFolder)
        {
            string backupFolder = Path.Combine(configFolder, BACKUP_FOLDER_NAME);
            if (!Directory.Exists(backupFolder))
            {
                return;
            }

            var backupsByFile = new DirectoryInfo(backupFolder).EnumerateFiles("*" + BACKUP_EXTENSION)
                .GroupBy(x => GetOriginalFileName(x.Name), StringComparer.OrdinalIgnoreCase);

            foreach (var backups in backupsByFile)
            {
                foreach (FileInfo backup in backups.OrderByDescending(x => x.Name, StringComparer.Ordinal).Skip(MAX_BACKUPS_PER_FILE))
                {
                    try
                    {
                        backup.Delete();
                        Debug.WriteLine($"Deleted old backup: {backup.FullName}");
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        Debug.WriteLine($"Could not delete backup {backup.FullName}: {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// "Configuration.json.20240101-120000-000.bak" -> "Configuration.json"
        /// </summary>
        private static string GetOriginalFileName(string backupName)
        {
            string withoutExtension = Path.GetFileNameWithoutExtension(backupName);
            return Path.GetFileNameWithoutExtension(withoutExtension);
        }
    }
}
