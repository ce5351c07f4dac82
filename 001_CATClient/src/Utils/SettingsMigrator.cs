/*
 * Carries settings from an older side-by-side installation into the shared system configuration.
 * MigrateSettings runs four steps in a fixed order: ensure the roaming folder exists, copy the
 * proxy credentials, copy the server URL, and write the current-oldest values of service download
 * settings to a JSON file. The previous installation is the most recently written sibling of the
 * current base directory that contains CATClient.exe.config. Old values come from that file and
 * from matching per-user roaming user.config files, read through ConfigurationManager. The copy
 * steps leave current values alone when they are already set, and URL migration falls back to a
 * fixed default.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using PrinoVan.IoCHelper;
using PrinoVan.Model;

namespace PrinoVan.Utils
{
    public static class SettingsMigrator
    {
        public static void MigrateSettings()
        {
            // Must run before the proxy step, whose roaming-folder search lists this directory
            // with Directory.GetDirectories, which throws when the directory does not exist.
            CreateBraveraRoamingFolder();

            MigrateProxyUsernameAndPassword();

            MigrateOdooUrl();

            SaveCurrentOldestsSeparate();
        }

        /// <summary>
        /// Grants everyone full access only when the folder is first created; an existing folder
        /// keeps its permissions.
        /// </summary>
        private static void CreateBraveraRoamingFolder()
        {
            var braveraRoamingAppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "bravera_GmbH");
            
            Debug.WriteLine("Creating bravera roaming folder at: " + braveraRoamingAppDataDir);

            if (!Directory.Exists(braveraRoamingAppDataDir))
            {
                Directory.CreateDirectory(braveraRoamingAppDataDir);
                MiscUtils.GiveEveryoneFullAccessToDirectory(braveraRoamingAppDataDir);
            }
        }

        /// <summary>
        /// Proceeds only when the current value is null or not a well-formed URI; a well-formed
        /// value is kept. Every failure path, whether no previous install, no readable setting or a
        /// malformed old URL, ends with the default being saved.
        /// </summary>
        public static void MigrateOdooUrl()
        {
            var currentConfigServerSchemeHost = IoC.SystemConfigurationProvider.Instance.ServerSchemeHost;

            if (!Uri.IsWellFormedUriString(currentConfigServerSchemeHost, UriKind.RelativeOrAbsolute))
            {
                Debug.WriteLine($"Configuration ServerSchemeHost is not well formed Uri string. Will copy url. Value: {currentConfigServerSchemeHost}");
            }
            else if (currentConfigServerSchemeHost != null)
            {
                Debug.WriteLine($"Configuration ServerSchemeHost not null. Won't copy url. Value: {currentConfigServerSchemeHost}");
                return;
            }
                
            var pathToPreviousUserConfig = GetConfigPathOfPreviousVersion();

            if (pathToPreviousUserConfig == null)
            {
                Debug.WriteLine("Couldn't find previous version");
                SetServerSchemeHostToDefault();
                return;
            }

            Debug.WriteLine("Found previous version. Path: " + pathToPreviousUserConfig);

            var configMap = new ExeConfigurationFileMap { ExeConfigFilename = pathToPreviousUserConfig };

            // ConfigurationUserLevel.None reads only the previous executable's own config file,
            // without per-user overrides.
            if (!TryGetPreviousSetting(configMap, "userSettings", new[] { "ServerSchemeHost" }, ConfigurationUserLevel.None,
                out var previousSetting))
            {
                SetServerSchemeHostToDefault();
                return;
            }

            var url = previousSetting[0];

            var baseUrl = url.Replace("/uimport/pdf_import/app/{0}/{1}", "");

            Debug.WriteLine("Found Url: " + baseUrl);

            if (!Uri.IsWellFormedUriString(baseUrl, UriKind.RelativeOrAbsolute))
            {
                Debug.WriteLine("Settings ServerSchemeHost is not well formed Uri string. Won't copy url.");
                SetServerSchemeHostToDefault();
                return;
            }

            // Persisted only after the stripped URL passes the well-formed check.
            IoC.SystemConfigurationProvider.Instance.ServerSchemeHost = baseUrl;
            IoC.SystemConfigurationProvider.Save();
        }

        private static void SetServerSchemeHostToDefault()
        {
            Debug.WriteLine("Setting ServerSchemeHost to default (\"https://server.example\")");
            IoC.SystemConfigurationProvider.Instance.ServerSchemeHost = "https://server.example";
            IoC.SystemConfigurationProvider.Save();
        }

        private static string GetConfigPathOfPreviousVersion()
        {
            var previousInstallationDir = GetInstallationFolderOfPreviousVersion();

            if (previousInstallationDir == null)
            {
                Debug.WriteLine("No other installation folder found");
                return null;
            }

            return Path.Combine(previousInstallationDir, "CATClient.exe.config");
        }

        /// <summary>
        /// Succeeds only if the group holds a ClientSettingsSection named
        /// PrinoVan.Properties.Settings and every requested name is found. values follows the order
        /// of settingsNames. On a missing name it returns false with values only partly filled, so
        /// callers must ignore values when false.
        /// </summary>
        private static bool TryGetPreviousSetting(ExeConfigurationFileMap configMap,
            string groupName, string[] settingsNames, ConfigurationUserLevel configurationUserLevel, out string[] values)
        {
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(configMap, configurationUserLevel);

            var userSettingsGroup = configuration.SectionGroups[groupName];

            if (userSettingsGroup.Sections["PrinoVan.Properties.Settings"] is not ClientSettingsSection section)
            {
                Debug.WriteLine($"Section \"PrinoVan.Properties.Settings\" is not {nameof(ClientSettingsSection)}");
                values = null;
                return false;
            }

            var settingElements = section.Settings.Cast<SettingElement>();

            values = new string[settingsNames.Length];

            for (var i = 0; i < settingsNames.Length; i++)
            {
                if (!TryGetValueFromSettingsElement(settingElements, settingsNames[i], out var value))
                    return false;

                values[i] = value;
            }

            return true;
        }

        /// <summary>
        /// GetDirectoryName trims the trailing separator of BaseDirectory, so C:\App\1.2.0\ gives
        /// C:\App\1.2.0 and then the parent C:\App. Siblings are sorted newest write time first,
        /// the current folder is excluded, and the first one holding CATClient.exe.config wins. For
        /// example, 1.1.0 written yesterday beats 1.0.0. GetDirectories returns full paths without
        /// a trailing separator, which is what makes the comparison with baseDirectory match.
        /// </summary>
        private static string GetInstallationFolderOfPreviousVersion()
        {
            var baseDirectory = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            var parentDirectory = Path.GetDirectoryName(baseDirectory);

            var directories = Directory.GetDirectories(parentDirectory, "*", SearchOption.TopDirectoryOnly);

            return directories
                .OrderByDescending(x => Directory.GetLastWriteTime(x))
                .Where(x => x != baseDirectory && File.Exists(Path.Combine(x, "CATClient.exe.config")))
                .FirstOrDefault();
        }

        /// <summary>
        /// Runs only when both current proxy values are empty. It tries the candidate roaming
        /// configs newest first and stops at the first whose previous user and password are both
        /// non-empty.
        /// </summary>
        public static void MigrateProxyUsernameAndPassword()
        {
            var currentUser = IoC.SystemConfigurationProvider.Instance.ProxyUser;
            var currentPassword = IoC.SystemConfigurationProvider.Instance.ProxyPassword;

            if (!string.IsNullOrEmpty(currentUser) || !string.IsNullOrEmpty(currentPassword))
            {
                Debug.WriteLine($"SystemConfiguration ProxyUser or ProxyPassword not null. Won't copy. User: {currentUser}");
                return;
            }

            var previousVersionDir = GetInstallationFolderOfPreviousVersion();

            if (previousVersionDir == null)
            {
                Debug.WriteLine("Couldn't find previous version");
                return;
            }

            // Uses the previous installation's folder name, such as "1.1.0" from C:\App\1.1.0, as
            // the version subfolder name searched for in roaming settings.
            var previousVersionString = Path.GetFileName(previousVersionDir.Trim('\\', '/'));

            Debug.WriteLine("Found previous version: " + previousVersionString);

            var possiblePathsToPreviousSettings = GetPossiblePathsToPreviousCATRoamingSettings(previousVersionString);

            Debug.WriteLine($"Found {possiblePathsToPreviousSettings.Length} possible config paths");

            var configurationFileMap = new ExeConfigurationFileMap
            {
                ExeConfigFilename = Path.Combine(previousVersionDir, "CATClient.exe.config")
            };

            foreach (var roamingUserConfigPath in possiblePathsToPreviousSettings)
            {
                Debug.WriteLine("Testing config: " + roamingUserConfigPath);

                // One map is reused; only the roaming file path changes between attempts, while
                // the executable config stays the previous installation's.
                configurationFileMap.RoamingUserConfigFilename = roamingUserConfigPath;

                if (TryGetPreviousSetting(configurationFileMap, "userSettings", new[] { "ProxyUser", "ProxyPassword" },
                    ConfigurationUserLevel.PerUserRoaming, out var proxyUserAndPassword))
                {
                    if (string.IsNullOrEmpty(proxyUserAndPassword[0]) || string.IsNullOrEmpty(proxyUserAndPassword[1]))
                    {
                        Debug.WriteLine(
                            "Previous Proxy username and / or password are null or empty. Won't copy from there");
                        continue;
                    }

                    IoC.SystemConfigurationProvider.Instance.ProxyUser = proxyUserAndPassword[0];
                    IoC.SystemConfigurationProvider.Instance.ProxyPassword =
                        ReencryptPasswordForLocalMachine(proxyUserAndPassword[1]);
                    IoC.SystemConfigurationProvider.Save();

                    Debug.WriteLine("Migrating proxy user and password successful.");
                    return;
                }
            }

            Debug.WriteLine("Didn't copy Proxy username and password.");
        }

        /// <summary>
        /// Decrypts with CurrentUser scope, so it has to run under the account that stored the
        /// password, then encrypts again with LocalMachine scope for the shared system
        /// configuration.
        /// </summary>
        private static string ReencryptPasswordForLocalMachine(string password)
        {
            Debug.WriteLine("Password was encrypted for current user. Reencrypting it for LocalMachine");

            var decrypted = PasswordUtils.DecryptPassword(password, DataProtectionScope.CurrentUser);
            var reencrypted = PasswordUtils.EncryptPassword(decrypted, DataProtectionScope.LocalMachine);

            Debug.WriteLine("Reencrypted password for LocalMachine");

            return reencrypted;
        }

        /// <summary>
        /// Matches names exactly and case-sensitively, taking the first hit. The value is the inner
        /// text of the setting's XML, so a present but empty setting yields "" and true.
        /// </summary>
        private static bool TryGetValueFromSettingsElement(IEnumerable<SettingElement> settingElements,
            string settingsName, out string value)
        {
            var settingElement = settingElements.FirstOrDefault(x => x.Name == settingsName);

            if (settingElement == null)
            {
                Debug.WriteLine("No settingsElement \"" + settingsName + "\" found.");
                value = null;
                return false;
            }

            value = settingElement.Value.ValueXml.InnerText;

            Debug.WriteLine("Found value for \"" + settingsName + "\": " + value);

            return true;
        }

        /// <summary>
        /// Keeps subfolders whose names start with "CATClient.exe_Url_" and that contain a folder
        /// named exactly versionString, newest first, and maps each to its user.config path.
        /// Whether that file exists is not checked here.
        /// </summary>
        private static string[] GetPossiblePathsToPreviousCATRoamingSettings(string versionString)
        {
            var braveraRoamingAppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "bravera_GmbH");

            var appDataDirectories = Directory.GetDirectories(braveraRoamingAppDataDir, "*", SearchOption.TopDirectoryOnly);

            return appDataDirectories.Where(x => Path.GetFileName(x).StartsWith("CATClient.exe_Url_")
                                                 && Directory.EnumerateDirectories(x, "*", SearchOption.TopDirectoryOnly)
                                                     .Any(y => Path.GetFileName(y) == versionString))
                .OrderByDescending(x => Directory.GetLastWriteTime(x))
                .Select(x => Path.Combine(x, versionString, "user.config"))
                .ToArray();
        }

        /// <summary>
        /// CreateDirectory does nothing when the folder exists; access is granted again on every
        /// call.
        /// </summary>
        private static string GetCurrentOldestsPath()
        {
            var internalConfigDir = Path.Combine(MiscUtils.GetConfigPathProgramData(), "Internal");
            Directory.CreateDirectory(internalConfigDir);
            MiscUtils.GiveEveryoneFullAccessToDirectory(internalConfigDir);

            return Path.Combine(internalConfigDir, "currentOldests.json");
        }

        /// <summary>
        /// Writes a JSON array of CurrentOldest for the download settings with UseService, in Items
        /// order, overwriting any earlier file; with no such settings the file holds "[]".
        /// </summary>
        private static void SaveCurrentOldestsSeparate()
        {
            var filename = GetCurrentOldestsPath();
            var serviceSettings = Setting<DownloadSetting>.Instances.Items.Where(x => x.UseService);
            var currentOldests = serviceSettings.Select(x => x.CurrentOldest);
            var json = JsonConvert.SerializeObject(currentOldests, Formatting.Indented);
            File.WriteAllText(filename, json);
            MiscUtils.GiveEveryoneFullAccessToFile(filename);
        }
    }
}
