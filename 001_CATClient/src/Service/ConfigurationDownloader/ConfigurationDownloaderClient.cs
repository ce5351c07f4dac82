/*
 * Downloads client configuration files from a server into the ProgramData config folder. A list
 * request keyed by the config token returns a version and file list. Each file that is missing
 * locally, or whose write time is more than five seconds off the server's, is fetched, checked
 * against its SHA-1 hash and staged in a temp folder. Only after every download succeeds are the
 * staged files moved over the existing ones and the version recorded. A 404 on the configured
 * server leads to one retry against a fixed fallback server.
 */
using PrinoVan.IoCHelper;
using PrinoVan.IoCHelper.Interfaces;
using PrinoVan.Service.ConfigurationDownloader.Model;
using PrinoVan.Utils;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PrinoVan.Service.ConfigurationDownloader
{
    public static class ConfigurationDownloaderClient
    {
        private const string TEMP_FOLDER_NAME = "cat-client-temp-configs";
        /// <summary>
        /// Allowed gap in seconds between local and server modification times; used only by
        /// AreDatesAlmostEqual.
        /// </summary>
        private const int MODIFICATION_TIME_TOLERANCE_SEONDS = 5;

        /// <summary>
        /// Dates are read as ISO strings and converted to UTC, so Modified compares directly with
        /// GetLastWriteTimeUtc.
        /// </summary>
        private static JsonSerializerSettings JsonSerializerSettings { get; } = new JsonSerializerSettings
        {
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };

        /// <summary>
        /// Only a 404 from the list request leads to the fallback; other HTTP errors and failed
        /// downloads throw out of this method. If the configured server already is the fallback, it
        /// is not tried twice.
        /// </summary>
        public static async Task CheckAndDownloadConfigurations()
        {
            var client = IoC.HttpClient;
            SystemConfiguration configuration = IoC.SystemConfigurationProvider.Instance;
            client.BaseAddress = new Uri(configuration.ServerSchemeHost);

            if (!await TryCheckAndDownloadForServer(client))
            {
                Uri attDeUri = new Uri("https://att.config-server.example");

                if (attDeUri == client.BaseAddress)
                {
                    Debug.WriteLine($"Config not found on config server url: {client.BaseAddress} Cancelling because config server url is ATT DE");
                    return;
                }

                Debug.WriteLine($"Config not found on config server url: {client.BaseAddress} Falling back to ATT DE");
                client.DisposeAndCreateNew();
                client.BaseAddress = attDeUri;

                if (!await TryCheckAndDownloadForServer(client))
                {
                    Debug.WriteLine($"Config not found on ATT DE server either: {client.BaseAddress}");
                }
            }
        }

        /// <summary>
        /// Returns false only when no configuration list comes back. The version file is written
        /// only after all downloads and the move into the config folder have completed.
        /// </summary>
        private static async Task<bool> TryCheckAndDownloadForServer(IHttpClient client)
        {
            var clientConfiguration = await GetClientConfiguration(client);
            if (clientConfiguration == null)
            {
                return false;
            }

            await DownloadNecessaryClientConfigurationFiles(client, clientConfiguration.Files);

            SaveConfigurationVersion(clientConfiguration);
            return true;
        }

        private static async Task<ClientConfiguration> GetClientConfiguration(IHttpClient client)
        {
            string configToken = IoC.SystemConfigurationProvider.Instance.ConfigToken;
            // The assembly version and a machine|domain|user|OS string are sent with each list
            // request as query parameters v and s.
            string version = Assembly.GetAssembly(typeof(ConfigurationDownloaderClient)).GetName().Version.ToString();
            string serial = $"{Environment.MachineName}|{Environment.UserDomainName}|{Environment.UserName}|{Environment.OSVersion}";

            string resource = $"/autoupdate/client/config/{configToken}/list?v={version}&s={serial}";

            Debug.WriteLine($"Getting client configurations from: {client.BaseAddress}{resource}");

            HttpResponseMessage response = await client.GetAsync(resource);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            response.EnsureSuccessStatusCode();

            string json = await response.Content.ReadAsStringAsync();
            // A body of "null" also deserializes to null, which the caller treats like a 404.
            return JsonConvert.DeserializeObject<ClientConfiguration>(json, JsonSerializerSettings);
        }

        private static void SaveConfigurationVersion(ClientConfiguration clientConfiguration)
        {
            string internalFolderPath = Path.Combine(MiscUtils.GetConfigPathProgramData(), "Internal");
            IoC.DirectoryProvider.CreateDirectory(internalFolderPath);
            string configurationVersionFile = Path.Combine(internalFolderPath, "configurationVersion.txt");

            Debug.WriteLine($"Saving Configuration Version \"{clientConfiguration.Version}\" in: {configurationVersionFile}");
            IoC.FileProvider.WriteAllText(configurationVersionFile, clientConfiguration.Version);

            // Give full access to everyone, because there is a bug with some systems where updating the files fails just because of file access rights
            IoC.FileProvider.GiveEveryoneFullAccessToFile(configurationVersionFile);
        }

        /// <summary>
        /// Files is iterated without a null check, so the list must contain a files array.
        /// </summary>
        private static async Task DownloadNecessaryClientConfigurationFiles(IHttpClient client, ClientConfigurationFile[] files)
        {
            string configFolder = MiscUtils.GetConfigPathProgramData();

            // Create empty temp directory so downloaded files can be verified before overwriting existing ones
            string tempFolder = Path.Combine(configFolder, "Temp", TEMP_FOLDER_NAME);
            // Leftovers from an earlier run, e.g. one stopped by a hash mismatch, are removed so
            // that only this run's files get moved.
            if (IoC.DirectoryProvider.Exists(tempFolder))
            {
                IoC.DirectoryProvider.Delete(tempFolder, true);
            }
            IoC.DirectoryProvider.CreateDirectory(tempFolder);

            foreach (var file in files)
            {
                string localFile = Path.Combine(configFolder, file.Name);
                if (!IoC.FileProvider.Exists(localFile))
                {
                    Debug.WriteLine($"Downloading file \"{file.Name}\" becuase local file doesn't exist");
                    await DownloadFile(client, file, tempFolder);
                }
                else
                {
                    DateTime localFileModificationDate = IoC.FileProvider.GetLastWriteTimeUtc(localFile);

                    // Example: a local time of 10:00:03 against a server time of 10:00:00 is 3 s
                    // apart, so the file is kept; 10:00:06 is 6 s apart, so it is downloaded
                    // again.
                    if (!AreDatesAlmostEqual(localFileModificationDate, file.Modified))
                    {
                        Debug.WriteLine($"Downloading file \"{file.Name}\" becuase modification dates too far apart: Local: {localFileModificationDate:O}; Server: {file.Modified:O}");
                        await DownloadFile(client, file, tempFolder);
                    }
                }
            }

            // Reached only if every download above succeeded. An exception leaves the existing
            // config files and the version file untouched, and leaves the temp folder for the next
            // run to delete.
            MoveTempFilesToConfigFolder(tempFolder, configFolder);

            IoC.DirectoryProvider.Delete(tempFolder, true);
        }

        /// <summary>
        /// Throws on a non-success status or a hash mismatch before anything is written. The saved
        /// file is stamped with the server's modification time, which later runs compare against
        /// file.Modified.
        /// </summary>
        private static async Task DownloadFile(IHttpClient client, ClientConfigurationFile file, string tempFolder)
        {
            Debug.WriteLine($"Downloading file from: {file.Url}");

            var response = await client.GetAsync(file.Url);
            response.EnsureSuccessStatusCode();
            var fileContent = await response.Content.ReadAsByteArrayAsync();

            if (!CheckHash(fileContent, file.Hash))
            {
                throw new Exception($"Hashes don't match for file: {file.Name}");
            }

            string tempFileLocation = GetPathInsideFolder(tempFolder, file.Name);

            Debug.WriteLine("Saving file: " + tempFileLocation);
            IoC.FileProvider.WriteAllBytes(tempFileLocation, fileContent);
            IoC.FileProvider.SetLastWriteTimeUtc(tempFileLocation, file.Modified);
        }

        /// <summary>
        /// Resolves name against folder and throws for any result outside it, e.g. "..\x.txt" lands
        /// in the parent. The trailing separator stops a sibling such as "cat-client-temp-configs2"
        /// passing the prefix check.
        /// </summary>
        private static string GetPathInsideFolder(string folder, string name)
        {
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(folder, name));
            if (!fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception($"Invalid file name: {name}");
            }
            return fullPath;
        }

        /// <summary>
        /// BitConverter yields "AB-CD-...", so the dashes are removed before the 40 hex digits are
        /// compared with the server hash, ignoring case.
        /// </summary>
        private static bool CheckHash(byte[] file, string hash)
        {
            SHA1 sha = SHA1.Create();
            byte[] fileHashBytes = sha.ComputeHash(file);
            string fileHash = BitConverter.ToString(fileHashBytes).Replace("-", "");
            return string.Equals(hash, fileHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any config file of the same name is deleted before the move, so the staged copy replaces
        /// it.
        /// </summary>
        private static void MoveTempFilesToConfigFolder(string tempFolder, string configFolder)
        {
            Debug.WriteLine("Moving files from temp directory to config directory");

            foreach (string tempFile in IoC.DirectoryProvider.EnumerateFiles(tempFolder))
            {
                string file = Path.Combine(configFolder, Path.GetFileName(tempFile));

                if (IoC.FileProvider.Exists(file))
                {
                    IoC.FileProvider.Delete(file);
                }

                IoC.FileProvider.Move(tempFile, file);

                // Give full access to everyone, because file may have been copied by Administrator
                IoC.FileProvider.GiveEveryoneFullAccessToFile(file);
            }
        }

        /// <summary>
        /// Subtracts the smaller date from the larger, so argument order does not matter; a gap of
        /// exactly 5 seconds still counts as equal.
        /// </summary>
        public static bool AreDatesAlmostEqual(DateTime date1, DateTime date2)
        {
            TimeSpan timeDifference = date1.Ticks > date2.Ticks ? date1 - date2 : date2 - date1;
            return timeDifference <= TimeSpan.FromSeconds(MODIFICATION_TIME_TOLERANCE_SEONDS);
        }
    }
}
