/*
 * Static startup and maintenance routines that mostly work on the registry and on files in the
 * ProgramData config folder's Internal directory. They point existing Run autostart values at the
 * quoted launcher path, and find and cache the HKLM uninstall-entry path of a PDF creator. They
 * switch off a PDF reader's auto-open setting, move matching files in upload target folders on
 * thread-pool tasks, and start printer rescans in the background. They also apply configuration
 * overrides passed as "/Name value" argument pairs and clear an over-long config token after
 * saving it to a file.
 */
using PrinoVan.IoCHelper;
using PrinoVan.Model;
using PrinoVan.Service.PrinterManager;
using PrinoVan.Service.UploadServiceHelper;
using PrinoVan.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PrinoVan.Service.BackgroundTasks
{
    public static class GeneralBackgroundTasks
    {
        /// <summary>
        /// When interactive, only the current user's Run key is checked; otherwise
        /// HandlePathInRegistryKey is handed to MiscUtils.IterateAllUsersRegistryKeys to be applied
        /// per user key.
        /// </summary>
        public static void CheckAutostartExePath()
        {
            if (App.IsInteractive)
            {
                using var currentUserKey = Registry.CurrentUser;
                HandlePathInRegistryKey(currentUserKey);
            }
            else
            {
                MiscUtils.IterateAllUsersRegistryKeys(HandlePathInRegistryKey);
            }
        }

        /// <summary>
        /// Opens one Uninstall key in the 64-bit view and returns the first subkey, in enumeration
        /// order, whose DisplayName starts with the prefix below (case-insensitive). Stripping
        /// "HKEY_LOCAL_MACHINE\" from the key's full name gives a path like
        /// "SOFTWARE\...\Uninstall\&lt;subkey&gt;" that OpenSubKey on the HKLM base key accepts
        /// again. Returns null if the key is missing or nothing matches.
        /// </summary>
        private static string SearchPdf24RegistryPath(string subKeyPath)
        {
            using RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey windowsUninstallKey = localMachineKey.OpenSubKey(subKeyPath);
            if (windowsUninstallKey == null)
            {
                return null;
            }

            Debug.WriteLine($"Opened Uninstall key: {windowsUninstallKey}");
            foreach (string subKeyName in windowsUninstallKey.GetSubKeyNames())
            {
                using RegistryKey subKey = windowsUninstallKey.OpenSubKey(subKeyName);
                string displayName = (string)subKey.GetValue("DisplayName");
                if (displayName != null && displayName.StartsWith("PDF24 Creator", StringComparison.OrdinalIgnoreCase))
                {
                    return windowsUninstallKey.ToString().Replace("HKEY_LOCAL_MACHINE\\", "") + "\\" + subKeyName;
                }
            }
            return null;
        }

        /// <summary>
        /// The WOW6432Node key, where 32-bit installers register, is searched only when the native
        /// Uninstall key has no match.
        /// </summary>
        private static string SearchPdf24RegistryPath()
        {
            string realPath = SearchPdf24RegistryPath(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (realPath != null)
            {
                return realPath;
            }

            realPath = SearchPdf24RegistryPath(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            return realPath;
        }

        /// <summary>
        /// A cached path counts as correct as long as the key still opens under HKLM; its
        /// DisplayName is not checked again.
        /// </summary>
        private static bool IsPdf24RegistryPathCorrect(string registryPath)
        {
            using RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey uninstallKey = localMachineKey.OpenSubKey(registryPath);
            return uninstallKey != null;
        }

        /// <summary>
        /// Uses the cached path from pdf24RegistryPath.txt, searching afresh when there is no cache
        /// or the cached key no longer opens. Returns null if nothing is found; any found path is
        /// written back to the cache, even when it came from the cache unchanged.
        /// </summary>
        public static string GetPdf24RegistryPath()
        {
            var pdf24RegPathFile = Path.Combine(MiscUtils.GetConfigPathProgramData(), "Internal", "pdf24RegistryPath.txt");

            string registryPath;
            if (File.Exists(pdf24RegPathFile))
            {
                registryPath = File.ReadAllText(pdf24RegPathFile);
                if (!IsPdf24RegistryPathCorrect(registryPath))
                {
                    registryPath = SearchPdf24RegistryPath();
                }
            }
            else
            {
                registryPath = SearchPdf24RegistryPath();
            }

            if (registryPath == null)
            {
                Debug.WriteLine("PDF24 RegistryPath could not be found.");
                return null;
            }

            SavePdf24RegistryPath(registryPath);

            return registryPath;
        }

        /// <summary>
        /// Creates the Internal folder if needed, overwrites the cache file and then calls
        /// MiscUtils.GiveEveryoneFullAccessToFile on it.
        /// </summary>
        private static void SavePdf24RegistryPath(string registryPath)
        {
            var internalPath = Path.Combine(MiscUtils.GetConfigPathProgramData(), "Internal");
            Directory.CreateDirectory(internalPath);
            var pdf24RegPathFile = Path.Combine(internalPath, "pdf24RegistryPath.txt");
            Debug.WriteLine($"Found RegistryPath: {registryPath}. Saving in: {pdf24RegPathFile}");
            File.WriteAllText(pdf24RegPathFile, registryPath);
            MiscUtils.GiveEveryoneFullAccessToFile(pdf24RegPathFile);
        }

        /// <summary>
        /// Does nothing unless EnableChromePdfExtension is set. Only an existing AutoDocOpen key
        /// under HKCU is edited, opened writable, and it is never created; bAutoDocOpenOptIn is
        /// written as the DWORD 0.
        /// </summary>
        public static void BlockAdobeReaderAutoOpenPdf()
        {
            if (!IoC.ConfigurationProvider.Instance.EnableChromePdfExtension)
            {
                Debug.WriteLine("EnableChromePdfExtension is false => Won't block Adobe Reader from auto-opening PDFs");
                return;
            }

            Debug.WriteLine("Blocking Adobe Reader from auto-opening PDFs");
            using RegistryKey autoDocOpenKey = Registry.CurrentUser.OpenSubKey(@"Software\Adobe\Adobe Acrobat\DC\AutoDocOpen", true);

            if (autoDocOpenKey == null)
            {
                Debug.WriteLine(@"HKEY_CURRENT_USER\Software\Adobe\Adobe Acrobat\DC\AutoDocOpen is null");
                return;
            }

            autoDocOpenKey.SetValue("bAutoDocOpenOptIn", 0);
            Debug.WriteLine($"Set {autoDocOpenKey} bAutoDocOpenOptIn to 0");
        }

        /// <summary>
        /// The lambda returns Task.WhenAll, so Task.Run unwraps it. The returned task completes
        /// only after every per-setting task has finished, and faults if any of them throws.
        /// Settings run in parallel, while the files within one setting are handled one after
        /// another.
        /// </summary>
        public static Task CheckArchives(DynamicData.SourceList<UploadSetting> uploadSettings)
        {
            return Task.Run(() =>
            {
                // Create a copy for multithreading
                UploadSetting[] uploadSettingsCopy = (UploadSetting[])((UploadSetting[])uploadSettings.Items).Clone();
                var tasks = new List<Task>();

                foreach (var setting in uploadSettingsCopy)
                {
                    tasks.Add(Task.Run(() =>
                    {
                        string filesSourcePath = setting.ProcessedTargetPath;

                        // Settings without NestWithWriteTimestamp, or whose target directory is
                        // missing, are skipped; subdirectories are never scanned.
                        if (!setting.NestWithWriteTimestamp || !Directory.Exists(filesSourcePath))
                        {
                            return;
                        }

                        var files = Directory.EnumerateFiles(filesSourcePath, "*.*", SearchOption.TopDirectoryOnly);

                        foreach (var file in files)
                        {
                            // An empty or null FilePatternRegex matches every file. Otherwise the
                            // regex is tested against the enumerated path, which includes the
                            // directory and not just the file name. The file is passed to MoveFile
                            // with the same ProcessedTargetPath it was found in.
                            if (string.IsNullOrEmpty(setting.FilePatternRegex) || Regex.IsMatch(file, setting.FilePatternRegex))
                                BackgroundService.MoveFile(file, setting.NestWithWriteTimestamp, setting.ProcessedTargetPath);
                        }
                    }));
                }
                return Task.WhenAll(tasks);
            });
        }

        /// <summary>
        /// Returns an already completed task when the printer component is disabled or multiple
        /// printers cannot be installed; otherwise the returned task tracks the thread-pool rescan.
        /// </summary>
        public static Task HandlePrinterChanges()
        {
            if (!PrinterManagerBase.IsPrinterComponentEnabled)
            {
                Debug.WriteLine(@"Component ""pdfprinter"" has been disabled in setup. Skipping printer handling");
                return Task.CompletedTask;
            }

            if (!PrinterManagerBase.CanInstallMultiplePrinters)
            {
                Debug.WriteLine("Cannot install multiple printers");
                return Task.CompletedTask;
            }

            // Do printer detection and variation rescan in background so we don't slowdown startup
            return Task.Run(new Action(PrinterManagerBase.PrinterManager.HandlePrinterChanges));
        }

        /// <summary>
        /// Rewrites a user's Run value only when it already exists and is non-empty, so autostart
        /// is never switched on here for a user who had it off. The new value is the launcher or
        /// app path in double quotes, written only if it differs from the old one. Returns quietly
        /// when the Run key cannot be opened.
        /// </summary>
        internal static void HandlePathInRegistryKey(RegistryKey userKey)
        {
            using RegistryKey registryKey = userKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (registryKey == null)
            {
                return;
            }

            var oldValue = (string)registryKey.GetValue(App.STARTUP_REG_VALUE_NAME);

            if (oldValue == null)
            {
                return;
            }

            if (oldValue.Length == 0)
            {
                return;
            }

            // Always use the Launcher for startup.
            var newValue = "\"" + MiscUtils.GetLauncherPathOrAppPath() + "\"";
            if (newValue == oldValue)
            {
                return;
            }

            registryKey.SetValue(App.STARTUP_REG_VALUE_NAME, newValue);
            Debug.WriteLine("Updated CAT Autostart to start CAT Launcher. User: " + userKey.Name + ". Previous value: \"" + oldValue + "\"; New Value: \"" + newValue + "\"");
        }

        /// <summary>
        /// Each recognised "/Name value" pair overwrites that SystemConfiguration property. The
        /// configuration is saved once, and only if at least one pair was found; the result tells
        /// the caller whether anything changed.
        /// </summary>
        public static bool TryOverridingSystemConfigs(string[] args)
        {
            bool overriddenConfigurations = false;

            if (TryGetValueFromArgs(args, nameof(SystemConfiguration.ServerSchemeHost), out string overridenValue))
            {
                // Convert http to https by default
                if (overridenValue.StartsWith("http://"))
                {
                    overridenValue = overridenValue.Replace("http://", "https://");
                }
                if (!overridenValue.StartsWith("https://"))
                {
                    overridenValue = "https://" + overridenValue;
                }
                overriddenConfigurations = true;
                IoC.SystemConfigurationProvider.Instance.ServerSchemeHost = overridenValue;
            }

            if (TryGetValueFromArgs(args, nameof(SystemConfiguration.ConfigToken), out overridenValue))
            {
                overriddenConfigurations = true;
                IoC.SystemConfigurationProvider.Instance.ConfigToken = overridenValue;
            }

            if (TryGetValueFromArgs(args, nameof(SystemConfiguration.ProxyUrl), out overridenValue))
            {
                overriddenConfigurations = true;
                IoC.SystemConfigurationProvider.Instance.ProxyUrl = overridenValue;
            }

            if (TryGetValueFromArgs(args, nameof(SystemConfiguration.ProxyUser), out overridenValue))
            {
                overriddenConfigurations = true;
                IoC.SystemConfigurationProvider.Instance.ProxyUser = overridenValue;
            }

            if (TryGetValueFromArgs(args, nameof(SystemConfiguration.ProxyPassword), out overridenValue))
            {
                overriddenConfigurations = true;
                // The password is stored encrypted with machine scope, while the other overrides
                // are stored exactly as passed.
                IoC.SystemConfigurationProvider.Instance.ProxyPassword = PasswordUtils.EncryptPassword(overridenValue, DataProtectionScope.LocalMachine);
            }

            if (overriddenConfigurations)
            {
                IoC.SystemConfigurationProvider.Save();
            }

            return overriddenConfigurations;
        }

        /// <summary>
        /// Looks up "/" + valueName ignoring case and takes the following argument as its value.
        /// E.g. for ["/ConfigToken", "abc"], index 0 is not greater than 2 - 2, so value is "abc".
        /// A flag in last position has no value and yields false.
        /// </summary>
        private static bool TryGetValueFromArgs(string[] args, string valueName, out string value)
        {
            int index = DynamicData.ListEx.IndexOf(args, $"/{valueName}", StringComparer.OrdinalIgnoreCase);

            if (index == -1 || index > args.Length - 2)
            {
                value = null;
                return false;
            }

            value = args[index + 1];
            return true;
        }

        /// <summary>
        /// Tokens of 20 or more characters count as invalid. Such a token is first written to
        /// removedConfigToken.txt, overwriting any earlier file, and only then blanked and the
        /// configuration saved. Null, empty or shorter tokens are left untouched.
        /// </summary>
        public static void RemoveConfigTokenIfInvalid()
        {
            string token = SystemConfiguration.Instance.ConfigToken;

            if (string.IsNullOrEmpty(token) || token.Length < 20)
            {
                return;
            }

            Debug.WriteLine($"Removing invalid Config Token because it is longer than 19 characters. Length: {token.Length}");

            string folder = Path.Combine(MiscUtils.GetConfigPathProgramData(), "Internal");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "removedConfigToken.txt");

            File.WriteAllText(file, token);

            // Just in case the Internal folder may have been newly created by Administrator
            MiscUtils.GiveEveryoneFullAccessToDirectory(folder);

            // Just in case the configuration file may have been newly created by Administrator
            MiscUtils.GiveEveryoneFullAccessToFile(file);

            SystemConfiguration.Instance.ConfigToken = "";
            SystemConfiguration.Save();
        }
    }
}
