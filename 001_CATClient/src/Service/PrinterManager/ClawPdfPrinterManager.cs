/*
 * Keeps clawPDF virtual printers and their per-user registry settings in step with the CAT
 * client's printer list. Adding or removing a printer first runs SetupHelper.exe from the located
 * install folder and waits for it to finish. It then edits every user hive: install makes sure the
 * Settings tree and one CAT conversion profile exist and adds a printer mapping that points at
 * that profile, while delete drops the matching mapping and any profile with the same name.
 * PrinterMappings and ConversionProfiles are both handled as lists of subkeys numbered "0" to
 * "n-1" plus a numClasses count, so adds, deletes and cleanups recount numClasses and renumber
 * keys to close gaps. ReevaluateInstallPath must run before install or delete, because InstallPath
 * stays null until it does. The DoAdditionalWorkAfter hook runs a cleanup pass that removes
 * duplicate mappings, reattaches the CAT profile to printers whose settings enable the PDF
 * printer, and keeps a single CAT profile besides the default.
 */
using PrinoVan.Model;
using PrinoVan.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PrinoVan.Service.PrinterManager {
    public class ClawPdfPrinterManager : PrinterManagerBase {
        /// <summary>
        /// Port name that identifies a printer as driven by clawPDF; IsCATPrinterDriverPrinterPort
        /// compares against it with exact, case-sensitive string equality.
        /// </summary>
        public const string PRINTER_PORT_NAME = "CLAWMON:";
        /// <summary>
        /// Written as the Name of the CAT conversion profile; RemoveProfile matches profiles by
        /// Name against a printer name, so this profile is only removed there if a printer has this
        /// same name.
        /// </summary>
        private const string CAT_PROFILE_NAME = "CATProfile";
        /// <summary>
        /// Links mappings to the CAT profile: it is written as the profile's Guid and as each CAT
        /// printer mapping's ProfileGuid, and profiles and mappings are found again by this value.
        /// </summary>
        private const string CAT_PROFILE_GUID = "CATGuid";

        public override bool CanFindInstallation => m_canFindInstallation;
        public override string InstallPath => m_installPath;
        public override string AutomaticallyCreatedDefaultPrinterName => "clawPDF";

        /// <summary>
        /// Both fields stay at false and null until ReevaluateInstallPath assigns them.
        /// </summary>
        private bool m_canFindInstallation;
        private string m_installPath;

        /// <summary>
        /// Created eagerly and reachable only through this property, because the constructor is
        /// private.
        /// </summary>
        static public ClawPdfPrinterManager Instance { get; } = new ClawPdfPrinterManager();

        private ClawPdfPrinterManager() { }

        /// <summary>
        /// Sets numClasses from the current subkey count n and returns a key name, which is only
        /// meaningful when the subkeys are the contiguous names "0" to "n-1". With add, numClasses
        /// becomes n+1 and the returned name n is where the caller creates the new key: subkeys
        /// "0","1","2" give numClasses "4" and "3". Without add, numClasses becomes n and the
        /// returned value is n-1; the callers in this class ignore that return value.
        /// </summary>
        private static string SetNumClassesGetHighestKey(RegistryKey key, bool add) {
            var numClasses = key.GetSubKeyNames().Length;
            var value = add ? numClasses + 1 : numClasses;
            key.SetValue("numClasses", value.ToString());

            if (add) {
                return numClasses.ToString();
            } else {
                return (numClasses - 1).ToString();
            }
        }

        /// <summary>
        /// The driver-side install comes first; the per-user registry part then runs for every user
        /// hive, creating any missing clawPDF tree before it adds the mapping.
        /// </summary>
        public override void InstallPrinter(string printerName) {
            Debug.WriteLine($"Installing printer \"{printerName}\"");
            InstallOrDeletePrinter(printerName, "Add");
            MiscUtils.IterateAllUsersRegistryKeys(userKey => {
                CreateClawPdfKeysIfNotExist(userKey);
                // CreateClawPdfKeysIfNotExist has just created this path, so the settings key is
                // expected to open here, unlike in DeletePrinter.
                using (var settingsKey = userKey.OpenSubKey(@"Software\clawSoft\clawPDF\Settings", true)) {
                    CreatePrinter(settingsKey, printerName);
                }
            });
        }

        /// <summary>
        /// Users who never had a clawPDF Settings key are skipped, so deleting never creates
        /// registry keys.
        /// </summary>
        public override void DeletePrinter(string printerName) {
            Debug.WriteLine($"Deleting printer \"{printerName}\"");
            InstallOrDeletePrinter(printerName, "Remove");
            MiscUtils.IterateAllUsersRegistryKeys(userKey => {
                using (var settingsKey = userKey.OpenSubKey(@"Software\clawSoft\clawPDF\Settings", true)) {
                    if (settingsKey != null) {
                        RemovePrinterCore(settingsKey, printerName);
                    }
                }
            });
        }

        /// <summary>
        /// Blocks until the helper task completes. Path.Combine throws if InstallPath is still
        /// null, which is why the install path must be evaluated first.
        /// </summary>
        private void InstallOrDeletePrinter(string printerName, string action) {
            var exePath = Path.Combine(InstallPath, "SetupHelper.exe");
            StartPrinterDriverProcess(exePath, $"/Printer={action} /Name=\"{printerName}\"", action, printerName).Wait();
        }

        /// <summary>
        /// Tries the registry first and falls back to searching folders; the availability flag is
        /// derived from whether either lookup found a path.
        /// </summary>
        public override void ReevaluateInstallPath() {
            m_installPath = GetPathOrNull();
            m_canFindInstallation = InstallPath != null;
        }

        private static string GetPathOrNull() {
            var path = GetPathOrNullWithRegistry();

            if(path == null) {
                Debug.WriteLine("Could not get path with registry");
                path = GetPathOrNullBySearching();
            }
            return path;
        }

        private static string GetPathOrNullWithRegistry() {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\WOW6432Node\Classes\CLSID\{0202564B-F8B7-39F7-9A5A-5B55B0A3CA8E}\InprocServer32")) {
                    if(key == null) {
                        return null;
                    }
                    var codeBase = (string)key.GetValue("CodeBase");
                    if (codeBase == null || !Uri.TryCreate(codeBase, UriKind.Absolute, out Uri uri)) {
                        return null;
                    }
                    var filePath = uri.LocalPath;
                    return Path.GetDirectoryName(filePath);
                }
            }
        }

        /// <summary>
        /// Among the four candidate folders that exist, picks the one written most recently. If
        /// none exists, FirstOrDefault returns null and CanFindInstallation becomes false.
        /// </summary>
        private static string GetPathOrNullBySearching() {
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var programFiles = MiscUtils.GetProgramFilesPath();
            var pathsToTest = new[] {
                Path.Combine(programFilesX86, "CAT-Client", "clawpdf"),
                Path.Combine(programFiles, "CAT-Client", "clawpdf"),
                Path.Combine(programFilesX86, "clawpdf"),
                Path.Combine(programFiles, "clawpdf")
            };
            return pathsToTest.Where(Directory.Exists).OrderByDescending(x => Directory.GetLastWriteTime(x)).FirstOrDefault();
        }

        protected override void DoAdditionalWorkAfter() {
            CleanupPrintersAndProfilesKeys();
        }

        /// <summary>
        /// For each user hive, the order is: remove duplicates, assign the profile, then renumber.
        /// Renumbering goes last because deleting duplicates is what leaves the gaps. Profile
        /// cleanup runs even when the user has no PrinterMappings key.
        /// </summary>
        private static void CleanupPrintersAndProfilesKeys() {
            MiscUtils.IterateAllUsersRegistryKeys(userKey => {
                using (var printerMappingsKey = userKey.OpenSubKey(@"Software\clawSoft\clawPDF\Settings\ApplicationSettings\PrinterMappings", true)) { 
                    if (printerMappingsKey != null) {
                        RemoveDuplicatePrinterMappings(printerMappingsKey);
                        AssignCATProfileToEveryCATPrinter(printerMappingsKey);
                        RenameSubKeysToCloseGaps(printerMappingsKey);
                    }
                }

                RemoveAllCATProfilesExceptDefault(userKey);
            });
        } 

        /// <summary>
        /// Keeps the first mapping, in the order GetSubKeyNames returns them, for each PrinterName
        /// and deletes later mappings with the same name. Mappings that have no PrinterName value
        /// are never removed. numClasses is recounted afterwards, but the remaining names may now
        /// have gaps.
        /// </summary>
        private static void RemoveDuplicatePrinterMappings(RegistryKey printerMappingsKey) {
            var nameSet = new HashSet<string>();
            var subKeyNames = printerMappingsKey.GetSubKeyNames();
            foreach (var subKeyName in subKeyNames) {
                using (var subKey = printerMappingsKey.OpenSubKey(subKeyName, true)) {
                    var name = (string) subKey.GetValue("PrinterName");
                    if (name != null) {
                        if (!nameSet.Add(name)) {
                            printerMappingsKey.DeleteSubKey(subKeyName);
                            Debug.WriteLine($"Removed duplicate printer key {subKeyName} (PrinterName: \"{name}\")");
                        }
                    }
                }
            }
            SetNumClassesToSubKeyCount(printerMappingsKey);
        }

        /// <summary>
        /// Only sets ProfileGuid on mappings whose PrinterName matches a PrinterSetting with
        /// EnablePdfPrinter turned on. Other mappings keep whatever ProfileGuid they had, and none
        /// is cleared.
        /// </summary>
        private static void AssignCATProfileToEveryCATPrinter(RegistryKey printerMappingsKey) {
            var subKeyNames = printerMappingsKey.GetSubKeyNames();
            var printerSettings = Setting<PrinterSetting>.Instances.Items;
            foreach (var subKeyName in subKeyNames) {
                using (var subKey = printerMappingsKey.OpenSubKey(subKeyName, true)) {
                    var printerName = (string) subKey.GetValue("PrinterName");
                    var printerSetting = printerSettings.FirstOrDefault(x => x.Name == printerName);
                    if (printerSetting != null && printerSetting.EnablePdfPrinter) {
                        subKey.SetValue("ProfileGuid", CAT_PROFILE_GUID);
                        Debug.WriteLine($"Set ProfileGuid of printer key {subKeyName} to {CAT_PROFILE_GUID}");
                    }
                }
            }
        }

        /// <summary>
        /// Requires every subkey name to be an integer, since int.Parse throws otherwise. Works
        /// from a snapshot of n names: for each index i below n that is missing, the highest name
        /// not yet moved is renamed to i. For distinct non-negative names, the number of missing
        /// indexes below n equals the number of names at n or above, so only those names move.
        /// Example: "0","2","5" with n=3 means 1 is missing, so 5 becomes 1 and the result is
        /// 0,1,2.
        /// </summary>
        private static void RenameSubKeysToCloseGaps(RegistryKey baseKey) {
            var subKeyNames = baseKey.GetSubKeyNames();
            var keys = subKeyNames.Select(int.Parse).ToArray();
            Array.Sort(keys);
            var reverseI = subKeyNames.Length - 1;
            for (var i = 0; i < subKeyNames.Length; i++) {
                var newKeyName = i.ToString();
                if (!subKeyNames.Contains(newKeyName)) {
                    var oldKey = keys[reverseI];
                    // Renames through the native API on the open key's handle. A nonzero result is
                    // a Win32 error code, which is logged with its message, and the loop still
                    // goes on to the next index.
                    var result = NativeMethods.RegRenameKey(baseKey.Handle.DangerousGetHandle(), oldKey.ToString(), newKeyName);
                    var message = result == 0 ? $"Renamed printer key {oldKey} to {newKeyName}" :
                        $"Tried to rename printer key {oldKey} to {newKeyName}; Error: {result} ({new Win32Exception(result).Message})";
                    Debug.WriteLine(message);
                    reverseI--;
                }
            }
        }

        /// <summary>
        /// Leaves the default profile alone and keeps the first CAT profile found, deleting every
        /// later one with its whole subtree. Profiles that are neither default nor CAT are
        /// untouched. numClasses is recounted before renumbering, which is fine because renaming
        /// does not change the count.
        /// </summary>
        private static void RemoveAllCATProfilesExceptDefault(RegistryKey userKey) {
            using (var profilesKey = userKey.OpenSubKey(@"Software\clawSoft\clawPDF\Settings\ConversionProfiles", true)) {
                if (profilesKey == null) {
                    return;
                }
                var subKeyNames = profilesKey.GetSubKeyNames();
                var keptFirst = false;
                foreach (var subKeyName in subKeyNames) {
                    using (var subKey = profilesKey.OpenSubKey(subKeyName)) {
                        if (!IsDefaultProfile(subKey) && IsCATProfile(subKey)) {
                            if (keptFirst) {
                                profilesKey.DeleteSubKeyTree(subKeyName);
                                Debug.WriteLine($"Removed profile key {subKeyName}");
                            }
                            // Set after the first match so that only the second and later CAT
                            // profiles are deleted.
                            keptFirst = true;
                        }
                    }
                }
                SetNumClassesToSubKeyCount(profilesKey);
                RenameSubKeysToCloseGaps(profilesKey);
            }
        }

        private static bool IsDefaultProfile(RegistryKey profileKey) {
            var guid = (string)profileKey.GetValue("Guid");
            return guid == "DefaultGuid";
        }

        /// <summary>
        /// A profile counts as a CAT profile when its Scripting\ScriptFile points at this
        /// application's launcher. CreateScriptingKeyAndSetValues stores that path with doubled
        /// backslashes, so they are collapsed before comparing. A profile without a Scripting key
        /// is not a CAT profile.
        /// </summary>
        private static bool IsCATProfile(RegistryKey profileKey) {
            using (var scriptingKey = profileKey.OpenSubKey("Scripting")) {
                if(scriptingKey == null) {
                    return false;
                }
                var scriptFile = ((string)scriptingKey.GetValue("ScriptFile")).Replace(@"\\", @"\");
                var launcherPath = MiscUtils.GetLauncherPathOrAppPath();
                return scriptFile == launcherPath;
            }
        }

        /// <summary>
        /// Counts only subkeys; the numClasses value itself is not a subkey, so it is not counted.
        /// </summary>
        private static void SetNumClassesToSubKeyCount(RegistryKey registryKey) {
            var count = registryKey.SubKeyCount;
            registryKey.SetValue("numClasses", count.ToString());
        }


        /// <summary>
        /// Checks only the first user hive: a printer counts as installed for CAT when a mapping
        /// with that PrinterName exists there and its ProfileGuid is the CAT profile GUID. If the
        /// hive or the mapping is missing, the result is false.
        /// </summary>
        protected override bool IsInstalledCATPrinter(string printerName) {
            using (var firstUserKey = MiscUtils.GetFirstUserKey(false)) { 
                using (var printerMappingsKey = firstUserKey?.OpenSubKey(@"Software\clawSoft\clawPDF\Settings\ApplicationSettings\PrinterMappings")) {
                    if (printerMappingsKey == null) {
                        return false;
                    }
                    using (var catPrinterMappingKey = GetKeyByValue(printerMappingsKey, "PrinterName", printerName)) {
                        if (catPrinterMappingKey == null) {
                            return false;
                        }
                        var profileGuid = (string)catPrinterMappingKey.GetValue("ProfileGuid");
                        return profileGuid == CAT_PROFILE_GUID;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first subkey, in enumeration order, whose named value equals the given
        /// value. The returned key is opened writable and the caller must dispose it; subkeys that
        /// do not match are disposed here. Registry strings come back as string, so string
        /// arguments compare by content. Returns null when nothing matches.
        /// </summary>
        private static RegistryKey GetKeyByValue(RegistryKey baseKey, string valueName, object value) {
            var subKeyNames = baseKey.GetSubKeyNames();
            foreach (var subKeyName in subKeyNames) {
                var subKey = baseKey.OpenSubKey(subKeyName, true);
                var subKeyValue = subKey.GetValue(valueName);
                if (value.Equals(subKeyValue)) {
                    return subKey;
                }
                subKey.Dispose();
            }
            return null;
        }

        protected override bool IsCATPrinterDriverPrinterPort(string printerPort) {
            return printerPort == PRINTER_PORT_NAME;
        }

        /// <summary>
        /// Removes the mapping whose PrinterName equals printerName and the conversion profile
        /// whose Name equals printerName. Each step removes at most one key.
        /// </summary>
        private static void RemovePrinterCore(RegistryKey settingsKey, string printerName) {
            RemovePrinter(settingsKey, printerName);
            RemoveProfile(settingsKey, printerName);
        }

        /// <summary>
        /// Deletes only the first subkey, in the given order, whose value equals printerName, and
        /// returns its name; returns null when none matches. Subkeys without the value are skipped.
        /// </summary>
        private static string DeleteKey(RegistryKey key, string[] subKeyNames, string printerName, string valueName) {
            for (var i = 0; i < subKeyNames.Length; i++) {
                using (var subKey = key.OpenSubKey(subKeyNames[i])) {
                    var value = (string)subKey.GetValue(valueName);
                    if (value != null) {
                        if (value == printerName) {
                            key.DeleteSubKeyTree(subKeyNames[i]);
                            return subKeyNames[i];
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Renumbering runs only when a key was actually deleted, because that is the only way this
        /// method creates a gap.
        /// </summary>
        private static void DeleteAndRename(RegistryKey key, string printerName, string valueName) {
            var subKeyNames = key.GetSubKeyNames();
            var deletedSubKeyName = DeleteKey(key, subKeyNames, printerName, valueName);
            if (deletedSubKeyName != null) {
                RenameSubKeysToCloseGaps(key);
            }
        }

        private static void RemovePrinter(RegistryKey settingsKey, string printerName) {
            using (var printerMappingsKey = settingsKey.OpenSubKey(@"ApplicationSettings\PrinterMappings", true)) {
                DeleteAndRename(printerMappingsKey, printerName, "PrinterName");
                // With add false this sets numClasses to the remaining subkey count; the returned
                // name is not used.
                SetNumClassesGetHighestKey(printerMappingsKey, false);
            }
        }

        private static void RemoveProfile(RegistryKey settingsKey, string printerName) {
            using (var profilesKey = settingsKey.OpenSubKey("ConversionProfiles", true)) {
                DeleteAndRename(profilesKey, printerName, "Name");
                SetNumClassesGetHighestKey(profilesKey, false);
            }
        }

        /// <summary>
        /// Only adds missing values; an existing value is never overwritten, even if it differs.
        /// </summary>
        private static void SetValueIfDoesNotExist(RegistryKey key, string name, string value) {
            var subKeyValue = (string)key.GetValue(name);
            if (subKeyValue == null) {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Builds the clawPDF Settings tree for one user, creating only what is missing. On an
        /// empty ConversionProfiles key, numClasses is set to "2" and the default profile "0" is
        /// created. The CAT profile is then looked up by Guid; if there is none, it is created at
        /// the next index, so with only "0" present the count is 1, the new key is "1" and
        /// numClasses stays "2". All CAT profile values are rewritten on every run, whether the
        /// profile is new or old.
        /// </summary>
        private static void CreateClawPdfKeysIfNotExist(RegistryKey userKey) {
            using (var softwareKey = userKey.OpenSubKey("Software", true))
            using (var clawSoftKey = MiscUtils.OpenOrCreateSubKey(softwareKey, "clawSoft"))
            using (var clawPdfKey = MiscUtils.OpenOrCreateSubKey(clawSoftKey, "clawPDF"))
            using (var settingsKey = MiscUtils.OpenOrCreateSubKey(clawPdfKey, "Settings")) {
                using (var applicationSettingsKey = MiscUtils.OpenOrCreateSubKey(settingsKey, "ApplicationSettings")) {
                    using (var printerMappingsKey = MiscUtils.OpenOrCreateSubKey(applicationSettingsKey, "PrinterMappings")) {
                        SetValueIfDoesNotExist(printerMappingsKey, "numClasses", "0");
                    }
                }
                using (var conversionProfilesKey = MiscUtils.OpenOrCreateSubKey(settingsKey, "ConversionProfiles")) {
                    SetValueIfDoesNotExist(conversionProfilesKey, "numClasses", "2");
                    using (var defaultProfileKey = MiscUtils.OpenOrCreateSubKey(conversionProfilesKey, "0")) {
                        SetValueIfDoesNotExist(defaultProfileKey, "Guid", "DefaultGuid");
                    }
                    // GetKeyByValue hands over an open key that this method must close, which the
                    // finally block does, even when one of the setup steps throws.
                    RegistryKey firstNotDefaultProfileKey = null;
                    try {
                        firstNotDefaultProfileKey = GetKeyByValue(conversionProfilesKey, "Guid", CAT_PROFILE_GUID);
                        if (firstNotDefaultProfileKey == null) {
                            var newKey = SetNumClassesGetHighestKey(conversionProfilesKey, true);
                            firstNotDefaultProfileKey = MiscUtils.OpenOrCreateSubKey(conversionProfilesKey, newKey);
                        }
                        SetNewProfileValues(firstNotDefaultProfileKey);
                        CreateAutoSaveKeyAndSetValues(firstNotDefaultProfileKey);
                        CreateOCRSettingsKeyAndSetValues(firstNotDefaultProfileKey);
                        CreateScriptingKeyAndSetValues(firstNotDefaultProfileKey);
                        CreateJpegSettingsKeyAndSetValues(firstNotDefaultProfileKey);
                        CreatePdfSettingsKeyAndSetValues(firstNotDefaultProfileKey);
                        CreatePngSettingsKeyAndSetValues(firstNotDefaultProfileKey);
                        CreateTiffSettingsKeyAndSetValues(firstNotDefaultProfileKey);
                    } finally {
                        firstNotDefaultProfileKey?.Close();
                    }
                }
                using (var applicationPropertiesKey = MiscUtils.OpenOrCreateSubKey(settingsKey, "ApplicationProperties")) {
                    SetValueIfDoesNotExist(applicationPropertiesKey, "ApplicationVersion", "90");
                }
            }
        }

        /// <summary>
        /// The angle-bracket tokens are stored as literal text and are not expanded here.
        /// </summary>
        private static void SetNewProfileValues(RegistryKey newProfileKey) {
            newProfileKey.SetValue("AuthorTemplate", "<PrintJobAuthor>");
            newProfileKey.SetValue("FileNameTemplate", "<InputFilename>");
            newProfileKey.SetValue("Guid", CAT_PROFILE_GUID);
            newProfileKey.SetValue("Name", CAT_PROFILE_NAME);
            newProfileKey.SetValue("OpenViewer", "False");
            newProfileKey.SetValue("OutputFormat", "Pdf");
            newProfileKey.SetValue("ShowProgress", "False");
        }

        /// <summary>
        /// The target folder comes from GetTargetFolder with the literal "&lt;PrinterName&gt;"
        /// token. Its backslashes are doubled, matching how ScriptFile is stored.
        /// </summary>
        private static void CreateAutoSaveKeyAndSetValues(RegistryKey newProfileKey) {
            using (var autoSaveKey = newProfileKey.CreateSubKey("AutoSave", true)) {
                autoSaveKey.SetValue("Enabled", "True");
                autoSaveKey.SetValue("EnsureUniqueFilenames", "True");
                autoSaveKey.SetValue("TargetDirectory", GetTargetFolder("<PrinterName>").Replace(@"\", @"\\"));
            }
        }

        private static void CreateOCRSettingsKeyAndSetValues(RegistryKey newProfileKey) {
            using (var ocrSettingsKey = newProfileKey.CreateSubKey("OCRSettings", true)) {
                ocrSettingsKey.SetValue("OCRLanguage", "eng+deu");
            }
        }

        /// <summary>
        /// ScriptFile must hold the launcher path with doubled backslashes, because IsCATProfile
        /// collapses them and compares the result with the launcher path to recognise CAT profiles.
        /// Changing this escaping without changing IsCATProfile would stop the cleanup from finding
        /// CAT profiles.
        /// </summary>
        private static void CreateScriptingKeyAndSetValues(RegistryKey newProfileKey) {
            using (var scriptingKey = newProfileKey.CreateSubKey("Scripting", true)) {
                scriptingKey.SetValue("Enabled", "True");
                scriptingKey.SetValue("HideProcess", "False");
                scriptingKey.SetValue("WaitForScript", "False");
                scriptingKey.SetValue("ParameterString", "<PrinterName>");
                var path = MiscUtils.GetLauncherPathOrAppPath().Replace(@"\", @"\\");
                scriptingKey.SetValue("ScriptFile", path);
            }
        }

        /// <summary>
        /// JPEG shares the common image settings with PNG and TIFF and also sets a quality value.
        /// </summary>
        private static void CreateJpegSettingsKeyAndSetValues(RegistryKey newProfileKey) {
            using (var jpegSettingsKey = newProfileKey.CreateSubKey("JpegSettings")) {
                CreateImageSettingsKeyAndSetValues(jpegSettingsKey);
                jpegSettingsKey.SetValue("Quality", "75");
            }
        }

        private static void CreatePdfSettingsKeyAndSetValues(RegistryKey newProfileKey) {
            using (var pdfSettingsKey = newProfileKey.CreateSubKey("PdfSettings")) {
                pdfSettingsKey.SetValue("ColorModel", "Rgb");
                pdfSettingsKey.SetValue("DocumentView", "NoOutLineNoThumbnailImages");
                pdfSettingsKey.SetValue("FastWebView", "True");
                pdfSettingsKey.SetValue("PageOrientation", "Automatic");
                pdfSettingsKey.SetValue("PageView", "OnePage");
                pdfSettingsKey.SetValue("ViewerStartsOnPage", "1");
                CreateCompressColorAndGrayKeyAndSetValues(pdfSettingsKey);
            }
        }

        /// <summary>
        /// Nested under PdfSettings. All values are stored as strings, like the rest of the
        /// profile.
        /// </summary>
        private static void CreateCompressColorAndGrayKeyAndSetValues(RegistryKey pdfSettingsKey) {
            using (var compressColorAndGrayKey = pdfSettingsKey.CreateSubKey("CompressColorAndGray")) {
                compressColorAndGrayKey.SetValue("Compression", "JpegManual");
                compressColorAndGrayKey.SetValue("Dpi", "150");
                compressColorAndGrayKey.SetValue("Enabled", "True");
                compressColorAndGrayKey.SetValue("JpegCompressionFactor", "0.1");
                compressColorAndGrayKey.SetValue("Resampling", "True");
            }
        }

        private static void CreatePngSettingsKeyAndSetValues(RegistryKey newProfileKey) {
            using (var pngSettingsKey = newProfileKey.CreateSubKey("PngSettings")) {
                CreateImageSettingsKeyAndSetValues(pngSettingsKey);
            }
        }

        private static void CreateTiffSettingsKeyAndSetValues(RegistryKey newProfileKey) {
            using (var tiffSettingsKey = newProfileKey.CreateSubKey("TiffSettings")) {
                CreateImageSettingsKeyAndSetValues(tiffSettingsKey);
            }
        }

        /// <summary>
        /// Shared by the JPEG, PNG and TIFF settings keys: 24-bit colour at 150 dpi.
        /// </summary>
        private static void CreateImageSettingsKeyAndSetValues(RegistryKey imageSettingsKey) {
            imageSettingsKey.SetValue("Color", "Color24Bit");
            imageSettingsKey.SetValue("Dpi", "150");
        }


        /// <summary>
        /// Adds a mapping only if none has this PrinterName. The new key name is the current subkey
        /// count, so mappings "0","1" give a new key "2" and numClasses "3". That only avoids
        /// overwriting an existing key while the numbering has no gaps, which
        /// RenameSubKeysToCloseGaps keeps in place.
        /// </summary>
        private static void CreatePrinter(RegistryKey settingsKey, string printerName) {
            using (var printerMappingsKey = settingsKey.OpenSubKey(@"ApplicationSettings\PrinterMappings", true)) {
                if (!DoesPrinterKeyAlreadyExist(printerMappingsKey, printerName)) {
                    var nextKey = SetNumClassesGetHighestKey(printerMappingsKey, true);
                    using (var printerKey = printerMappingsKey.CreateSubKey(nextKey, true)) {
                        SetNewPrinterValues(printerKey, printerName);
                    }
                }
            }
        }

        /// <summary>
        /// Linear scan with exact, case-sensitive name comparison; it returns at the first match.
        /// </summary>
        private static bool DoesPrinterKeyAlreadyExist(RegistryKey printerMappingsKey, string printerName) {
            var subKeyNames = printerMappingsKey.GetSubKeyNames();
            foreach (var subKeyName in subKeyNames) {
                using (var subKey = printerMappingsKey.OpenSubKey(subKeyName, true)) {
                    var subKeyPrinterName = (string)subKey.GetValue("PrinterName");
                    if (subKeyPrinterName == printerName) {
                        Debug.WriteLine($"Printer Key \"{printerName}\" already exists.");
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Points the printer at the CAT profile by GUID. The profile itself is made sure to exist
        /// by CreateClawPdfKeysIfNotExist, which InstallPrinter runs before this.
        /// </summary>
        private static void SetNewPrinterValues(RegistryKey printerKey, string printerName) {
            printerKey.SetValue("PrinterName", printerName);
            printerKey.SetValue("ProfileGuid", CAT_PROFILE_GUID);
        }
    }
}
