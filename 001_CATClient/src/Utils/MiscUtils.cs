using PrinoVan.Attributes;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace PrinoVan.Utils {
    public static class MiscUtils {
        /// <summary>
        /// Never allow / or \ as the space is sometimes used to split the file name
        /// </summary>
        private const string REPLACE_CHAR = "_";

        /// <summary>
        /// 10 tries with 100 ms sleeps give 1000 ms of waiting in total before SaveSettings gives
        /// up.
        /// </summary>
        private const int MAX_TRIES = 10;
        private const int SLEEP_DURATION = 100;

        private static bool TryGetFriendlyName<TEnum>(TEnum @enum, out string name) where TEnum : struct, Enum {
            // Only defined single members work here. A combined flags value or an undefined number
            // has no matching member, and indexing [0] then throws.
            MemberInfo attributeSearchSource = typeof(TEnum).GetMember(@enum.ToString(), BindingFlags.Static | BindingFlags.Public)[0];
            EnumFriendlyNameAttribute friendlyNameAttribute = attributeSearchSource.GetCustomAttribute<EnumFriendlyNameAttribute>();
            name = friendlyNameAttribute?.FriendlyName;
            return friendlyNameAttribute != null;
        }

        public static string GetFriendlyString<TEnum>(this TEnum @enum) where TEnum : struct, Enum {
            if (TryGetFriendlyName(@enum, out string name)) {
                return name;
            } else {
                // Couldn't find a friendly name attribute -> convert camel case to multiple words
                StringBuilder sb = new StringBuilder();
                string enumName = @enum.ToString();
                for (int i = 0; i < enumName.Length; i++) {
                    char c = enumName[i];
                    // Example: "DoubleSided" becomes "Double sided". The first character is kept
                    // as is. Any other non-lowercase character, digits included, becomes a space
                    // plus its lower-case form.
                    if (char.IsLower(c) || i == 0) {
                        sb.Append(c);
                    } else {
                        sb.Append(' ');
                        sb.Append(char.ToLower(c));
                    }
                }
                return sb.ToString();
            }
        }

        public static void GiveEveryoneFullAccessToFile(string path) {
            FileInfo fileInfo = new FileInfo(path);
            GiveEveryoneFullAccessToPath(fileInfo.GetAccessControl(), fileInfo.SetAccessControl);
        }

        public static void GiveEveryoneFullAccessToDirectory(string path) {
            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            GiveEveryoneFullAccessToPath(directoryInfo.GetAccessControl(), directoryInfo.SetAccessControl);
        }

        private static void GiveEveryoneFullAccessToPath<T>(T fileSystemSecurity, Action<T> setAccessControl) where T : FileSystemSecurity {
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // WorldSid is the Everyone group. InheritanceFlags.None limits the rule to the path
            // itself, not its children.
            FileSystemAccessRule rule = new FileSystemAccessRule(sid, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
            fileSystemSecurity.AddAccessRule(rule);
            // The rule is applied only when writing the ACL succeeds. A missing permission is only
            // logged, and other exceptions propagate.
            try {
                setAccessControl(fileSystemSecurity);
            } catch (UnauthorizedAccessException e) {
                Debug.WriteLine("Could not give everyone full access to path:");
                Debug.WriteLine(e);
            }
        }

        /// <summary>
        /// this works well when called by <see cref="Service.BackgroundTasks.TaskSchedulerTasks"/>
        /// </summary>
        public static string GetLauncherPathOrAppPath() => GetLauncherPathOrNull() ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CATClient.exe");

        public static string GetLauncherPathOrNull() {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a separator, so the first GetDirectoryName only strips it
            // and the second goes up one level. For example, "C:\A\B\" is probed as
            // "C:\A\CATClient.exe".
            string launcherPath = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(baseDirectory)), "CATClient.exe");
            if (File.Exists(launcherPath)) return launcherPath;
            return null;
        }

        /// <summary>
        /// SIDs created by windows that shouldn't be considered as real user
        /// </summary>
        private static readonly string[] DEFAULT_USER_SIDS = {
            ".DEFAULT",
            "S-1-5-18",
            "S-1-5-19",
            "S-1-5-20",
        };

        public static void IterateAllUsersRegistryKeys(Action<RegistryKey> action) {
            using (RegistryKey hku = Registry.Users) {
                string[] subKeyNames = hku.GetSubKeyNames();
                foreach (string subKeyName in subKeyNames) {
                    // Skips the "<SID>_Classes" hives, leaving one profile root per loaded user.
                    // Each key is disposed right after the action, so the action must not keep it.
                    if (!subKeyName.EndsWith("Classes") && !DEFAULT_USER_SIDS.Contains(subKeyName)) {
                        using (RegistryKey rk = hku.OpenSubKey(subKeyName, true))
                            action(rk);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the first user registry key
        /// </summary>
        public static RegistryKey GetFirstUserKey(bool writable = true) {
            using (RegistryKey hku = Registry.Users) {
                string[] subKeyNames = hku.GetSubKeyNames();
                foreach (string subKeyName in subKeyNames) {
                    if (!subKeyName.EndsWith("Classes") && !DEFAULT_USER_SIDS.Contains(subKeyName)) {
                        // The caller owns and must dispose the returned key. "First" follows
                        // registry enumeration order, and the method returns null when no real
                        // user hive is loaded.
                        return hku.OpenSubKey(subKeyName, writable);
                    }
                }
                return null;
            }
        }

        public static RegistryKey OpenOrCreateSubKey(this RegistryKey baseKey, string name) {
            return baseKey.OpenSubKey(name, true) ?? baseKey.CreateSubKey(name, true);
        }

        public static RegistryKey OpenOrCreateSubKey(this RegistryKey baseKey, string name, out bool created) {
            RegistryKey subKey = baseKey.OpenSubKey(name, true);
            if (subKey != null) {
                created = false;
                return subKey;
            } else {
                created = true;
                return baseKey.CreateSubKey(name, true);
            }
        }

        public static bool IsInstallerComponentEnabled(string component) {
            // The 64-bit view is forced so a 32-bit process is not redirected to WOW6432Node when
            // reading the uninstall key.
            using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                using (RegistryKey uninstallKey = rk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{1CC60A35-9EA7-4033-8029-C672A77E5E5C}_is1")) {
                    if (uninstallKey == null) {
                        // Considered as installed if key doesn't exist
                        return true;
                    }
                    string deselectedComponentsString = (string)uninstallKey.GetValue("Inno Setup: Deselected Components");
                    if (deselectedComponentsString == null) {
                        // Considered as installed if key doesn't exist
                        return true;
                    }
                    // A comma-separated list of deselected component names, matched exactly and
                    // case-sensitively.
                    string[] deselectedComponents = deselectedComponentsString.Split(',');
                    return !deselectedComponents.Contains(component);
                }
            }
        }

        public static void SaveSettings(string path, string contents, bool hasBackups = true, bool log = true) {
            if (hasBackups) {
                // The backup is taken once, before any write attempt.
                ConfigurationFilesBackupUtils.CreateBackup(path);
            }
            if (log) {
                Debug.WriteLine($"Saving to file \"{path}\" with {contents.Length} characters");
            }
            for (int currentTry = 0; currentTry < MAX_TRIES; currentTry++) {
                try {
                    File.WriteAllText(path, contents);
                    if (log) {
                        Debug.WriteLine($"Saved to file \"{path}\". Current Try: {currentTry + 1} / {MAX_TRIES}");
                    }
                    return;
                } catch (IOException) {
                    Debug.WriteLine($"Could not write to file \"{path}\". Try: {currentTry + 1} / {MAX_TRIES}");
                    Thread.Sleep(SLEEP_DURATION);
                }
            }
            throw new Exception($"Could not access file \"{path}\". Tried {MAX_TRIES} times, {MAX_TRIES * SLEEP_DURATION} milliseconds in total.");
        }

        public static string GetFileNameWithCounterWritable(string originalFileName, out FileStream fileStream, Func<string, bool> canUse) {
            FileStream fs = null;
            // The probe returns true for "taken", which advances the counter. The stream opened by
            // the accepted probe is handed to the caller, who must dispose it.
            string path = GetFileSystemNameWithCounter(originalFileName, path => {
                if (!canUse(path)) {
                    // file name was already used by scan app
                    return true;
                }
                try {
                    // OpenOrCreate also opens an existing file, so a name is skipped only when
                    // canUse rejects it or opening fails.
                    fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                    return false;
                } catch (IOException) {
                    // file exist already
                    return true;
                } catch (UnauthorizedAccessException) {
                    // this could happen, if a directory shares the same name
                    return true;
                }
            });
            fileStream = fs;
            return path;
        }

        // http://stackoverflow.com/a/34199720
        public static string GetFileNameWithCounter(string originalFileName) => GetFileSystemNameWithCounter(originalFileName, File.Exists);
        public static string GetDirectoryNameWithCounter(string originalFileName) => GetFileSystemNameWithCounter(originalFileName, Directory.Exists);

        private static string GetFileSystemNameWithCounter(string originalFileName, Func<string, bool> exists) {
            string fileName = Path.GetFileName(originalFileName);
            string directoryName = Path.GetDirectoryName(originalFileName);
            // Only the file-name part is sanitized. The directory part is kept as given.
            originalFileName = Path.Combine(directoryName, ReplaceInvalidFileNameChars(fileName));

            if (!exists(originalFileName)) {
                // simple path was available
                return originalFileName;
            }

            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(originalFileName);
            string extension = Path.GetExtension(originalFileName);

            int counter = 1;
            string path;
            // Unbounded: for example, if "scan.pdf" and "scan (1).pdf" exist, this returns "scan
            // (2).pdf".
            while (true) {
                path = Path.Combine(directoryName, $"{fileNameWithoutExtension} ({counter}){extension}");
                if (!exists(path)) {
                    // new path was available
                    break;
                }
                counter++; // try next file name
            }
            return path;
        }

        private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();
        /// <summary>
        /// Each invalid character, including both directory separators, becomes "_". For example,
        /// "a:b?.pdf" becomes "a_b_.pdf".
        /// </summary>
        public static string ReplaceInvalidFileNameChars(string path) => string.Join(REPLACE_CHAR, path.Split(InvalidFileNameChars));

        /// <summary>
        /// GetExecutingAssembly is the assembly containing this class, so every caller gets the
        /// same folder. The Create option creates only the special folder itself.
        /// </summary>
        public static string GetConfigPathProgramData() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create), "bravera GmbH", Assembly.GetExecutingAssembly().GetName().Name);
        public static string GetConfigPathUser() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "bravera GmbH", Assembly.GetExecutingAssembly().GetName().Name);

        public static bool GetIsArchive(string filePath) {
            FileAttributes attributes = File.GetAttributes(filePath);
            return attributes.HasFlag(FileAttributes.Archive);
        }

        public static void SetIsArchive(string filePath, bool archive) {
            // Read-modify-write keeps all other attributes unchanged.
            FileAttributes attributes = File.GetAttributes(filePath);
            if (archive) {
                attributes |= FileAttributes.Archive;
            } else {
                attributes &= ~FileAttributes.Archive;
            }
            File.SetAttributes(filePath, attributes);
        }

        public static void SetIsArchive(this FileInfo fileInfo, bool archive) {
            if (archive) {
                fileInfo.Attributes |= FileAttributes.Archive;
                return;
            }
            fileInfo.Attributes &= ~FileAttributes.Archive;
        }

        public static string GetProgramFilesPath() {
            // https://stackoverflow.com/a/32243915
            string programDirectory = Environment.GetEnvironmentVariable("ProgramW6432");
            // On 64-bit Windows the variable names the 64-bit Program Files folder even in a
            // 32-bit process, where SpecialFolder.ProgramFiles would give the x86 folder. It is
            // absent on 32-bit Windows, so the method falls back.
            return string.IsNullOrEmpty(programDirectory) ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : programDirectory;
        }

        public static bool DeleteDirectoryIfExists(string path, bool recursive = true) {
            if (Directory.Exists(path)) {
                // With recursive false, a non-empty directory makes this throw.
                Directory.Delete(path, recursive);
                return true;
            }
            return false;
        }
    }
}
