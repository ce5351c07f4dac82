/*
 * Holds one download profile: server address, database, credentials, model name, local base path,
 * how far back to download and when to archive, with change notifications for data binding. The
 * password is kept in plain form only in memory; JSON carries only the machine-scope encrypted
 * form, which the JSON constructor decrypts again on load. When an edit ends, the profile resets
 * its download progress and login cookie and bumps usage counts in the shared suggestion lists.
 * Download progress (CurrentOldest) is also saved per profile, by position, to an "Internal" file
 * next to each settings file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

using PrinoVan.Service;
using PrinoVan.Utils;

namespace PrinoVan.Model
{
   [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
   public class DownloadSetting : Setting<DownloadSetting>
   {
      public const int MinutesBetweenUploadAndDownload = 15;
      public const string SETTINGS_FILENAME = "DownloadSettings.json";

      /// <summary>
      /// Fifteen minutes. An ArchiveAfterTimeSpan equal to this value, or left at zero, means
      /// archive immediately.
      /// </summary>
      public static readonly TimeSpan TimeBetweenUploadAndDownload = TimeSpan.FromMinutes(MinutesBetweenUploadAndDownload);

      protected static string SettingsFilename { get; } = SETTINGS_FILENAME;

      private string m_url;
      private string m_serverDB;
      private string m_username;
      private string m_password;
      private string m_encryptedPassword;
      private string m_fullModelName;
      private string m_basePath;
      private DateTime m_downloadOldest;
      private TimeSpan m_archiveAfterTimeSpan;
      private bool m_saveModelData;

      public string Url {
         get => m_url;
         set => this.RaiseAndSetIfChanged(ref m_url, value);
      }
      [JsonIgnore] public string HttpsUrl => Url == null ? null : Url.StartsWith("https://") ? Url : $"https://{Url}";
      public string ServerDB {
         get => m_serverDB;
         set => this.RaiseAndSetIfChanged(ref m_serverDB, value);
      }
      public string Username {
         get => m_username;
         set => this.RaiseAndSetIfChanged(ref m_username, value);
      }
      /// <summary>
      /// Not serialized. Any real change clears the cached ciphertext, so EncryptedPassword
      /// re-encrypts the new value on its next read.
      /// </summary>
      [JsonIgnore] public string Password {
         get => m_password;
         set {
            if(m_password != value) {
               this.RaiseAndSetIfChanged(ref m_password, value);
               m_encryptedPassword = null;
            }
         }
      }
      /// <summary>
      /// Encrypted lazily from Password with machine scope and cached until Password changes. This
      /// is the form written to JSON and copied into credential suggestions.
      /// </summary>
      public string EncryptedPassword {
         get {
            if(m_encryptedPassword == null && Password != null) {
               m_encryptedPassword = PasswordUtils.EncryptPassword(Password, DataProtectionScope.LocalMachine);
            }
            return m_encryptedPassword;
         }
      }
      public string FullModelName {
         get => m_fullModelName;
         set {
            // Model and FriendlyModelName are derived from this value, so bindings to them are
            // notified here too.
            this.RaiseAndSetIfChanged(ref m_fullModelName, value);
            this.RaisePropertyChanged(nameof(Model));
            this.RaisePropertyChanged(nameof(FriendlyModelName));
         }
      }
      /// <summary>
      /// Text before the first '(' with the separating character dropped, e.g. "Alpha (X1)" gives
      /// "Alpha". Without a '(' the full name is returned.
      /// </summary>
      [JsonIgnore] public string FriendlyModelName {
         get {
            string fullModelName = FullModelName;
            if(fullModelName == null) {
               return null;
            }
            int firstOpening = fullModelName.IndexOf('(');
            if(firstOpening == -1) {
               return fullModelName;
            }
            return fullModelName.Substring(0, firstOpening - 1);
         }
      }
      /// <summary>
      /// Returns the text inside the first parentheses unless it is numeric. "Alpha (X1)" gives
      /// "X1", while "Alpha (2)" gives "Alpha". Without both brackets the full name is returned.
      /// </summary>
      [JsonIgnore] public string Model {
         get {
            string fullModelName = FullModelName;
            if(fullModelName == null) {
               return null;
            }
            int firstOpening = fullModelName.IndexOf('(');
            int closing = fullModelName.IndexOf(')');
            if(firstOpening == -1 || closing == -1) {
               return fullModelName;
            }
            string model = fullModelName.Substring(firstOpening + 1, closing - firstOpening - 1);
            if(int.TryParse(model, out _)) {
               return fullModelName.Substring(0, firstOpening - 1);
            }
            return model;
         }
      }
      public string BasePath {
         get => m_basePath;
         set => this.RaiseAndSetIfChanged(ref m_basePath, value);
      }

      public DateTime DownloadOldest {
         get => m_downloadOldest;
         set => this.RaiseAndSetIfChanged(ref m_downloadOldest, value);
      }
      /// <summary>
      /// By default, downloads reach back five years from today, truncated to midnight.
      /// </summary>
      public DownloadSetting()
      {
         m_downloadOldest = DateTime.Now.AddYears(-5).Date;
      }
      public TimeSpan ArchiveAfterTimeSpan {
         get => m_archiveAfterTimeSpan;
         set {
            this.RaiseAndSetIfChanged(ref m_archiveAfterTimeSpan, value);
            this.RaisePropertyChanged(nameof(ArchiveAfterString));
         }
      }
      /// <summary>
      /// Used by Json.NET, which passes the stored EncryptedPassword. A successful decrypt sets
      /// Password, which clears the cache set just above; the cache is then rebuilt on demand. If
      /// decryption fails, Password stays null and the original ciphertext stays cached, so it is
      /// written back unchanged.
      /// </summary>
      [JsonConstructor]
      public DownloadSetting(string encryptedPassword) : this()
      {
         m_encryptedPassword = encryptedPassword;
         try {
            Password = PasswordUtils.DecryptPassword(encryptedPassword, DataProtectionScope.LocalMachine);
         } catch (Exception e) {
            Debug.WriteLine($"Failed to decrypt password: {e.Message} {e}");
            Crashes.TrackError(e);
            Password = null;
         }
      }
      /// <summary>
      /// Null when archiving is immediate. Otherwise the parts come from GetArchiveAfterDateParts.
      /// For example, 400 days gives 1/1/5 and reads "1 year, 1 month, 5 days", and 365 days reads
      /// just "1 year".
      /// </summary>
      [JsonIgnore] public string ArchiveAfterString {
         get {
            if(ArchiveImmediately) {
               return null;
            }
            GetArchiveAfterDateParts(out int years, out int months, out int days);
            string yearPart = FormatDatePart(years, "year", months, days);
            string monthsPart = FormatDatePart(months, "month", days);
            string dayPart = FormatDatePart(days, "day", 0);
            return $"{yearPart}{monthsPart}{dayPart}";
         }
      }
      /// <summary>
      /// Returns an empty string for zero. A comma separator is appended only if a later part is
      /// non-zero, so the joined text never ends in ", ".
      /// </summary>
      internal static string FormatDatePart(int num, string name, int next, int next2 = 0) {
         if(num == 0) {
            return string.Empty;
         }
         string main = $"{num} {name}{(num > 1 ? "s" : string.Empty)}";
         if(next > 0 || next2 > 0) {
            main += ", ";
         }
         return main;
      }
      [JsonIgnore] public bool ArchiveImmediately {
         // Switching on sets the 15-minute span; switching off defaults to 365 days.
         get => ArchiveAfterTimeSpan == default || ArchiveAfterTimeSpan == TimeBetweenUploadAndDownload;
         set {
            if(value == ArchiveImmediately) return; // Clone / CancelEdit set it after ArchiveAfterTimeSpan
            ArchiveAfterTimeSpan = value ? TimeBetweenUploadAndDownload : TimeSpan.FromDays(365);
            this.RaisePropertyChanged();
         }
      }
      public bool SaveModelData {
         get => m_saveModelData;
         set => this.RaiseAndSetIfChanged(ref m_saveModelData, value);
      }
      public DateTime CurrentOldest { get; set; }
      [JsonIgnore] public Cookie Cookie { get; set; }

      /// <summary>
      /// Runs when an edit is committed, with the snapshot taken at its start. Without a snapshot,
      /// nothing is reset or counted.
      /// </summary>
      protected override void OnEditingEnd(DownloadSetting editableOriginalState)
      {
         if(editableOriginalState == null) {
            return;
         }
         if(DownloadOldest < editableOriginalState.DownloadOldest || (SaveModelData && !editableOriginalState.SaveModelData)) {
            // Reset current oldest because the oldest date was increased or model data should be saved from now on
            CurrentOldest = default;
         }
         Cookie = null; // Login again
         IncreaseUsageOnSuggestions(editableOriginalState);
      }

      private void IncreaseUsageOnSuggestions(DownloadSetting editableOriginalState) {
         IncreaseUsageOnSuggestion(CommonlyUsedSuggestions.Singleton.Urls, Url, editableOriginalState.Url);
         IncreaseUsageOnCredentials(CommonlyUsedSuggestions.Singleton.Credentials, Username, editableOriginalState.Username);
         IncreaseUsageOnSuggestion(CommonlyUsedSuggestions.Singleton.ServerDBs, ServerDB, editableOriginalState.ServerDB);
         IncreaseUsageOnSuggestion(CommonlyUsedSuggestions.Singleton.BasePaths, BasePath, editableOriginalState.BasePath);
         CommonlyUsedSuggestions.Singleton.Save();
      }
      /// <summary>
      /// Counts only values that changed during the edit: a new value starts at 1, and a known
      /// value goes up by one.
      /// </summary>
      private void IncreaseUsageOnSuggestion(Dictionary<string, int> suggestions, string currentValue, string originalValue) {
         if(originalValue == currentValue) {
            // Not changed
            return;
         }
         if(suggestions.ContainsKey(currentValue)) {
            suggestions[currentValue]++;
         } else {
            suggestions[currentValue] = 1;
         }
      }
      /// <summary>
      /// Only a changed username counts. A known user gets one more use and the current encrypted
      /// password. An unknown user is added with a count of 0, unlike the other suggestion lists,
      /// which start at 1.
      /// </summary>
      private void IncreaseUsageOnCredentials(Dictionary<string, CredentialSuggestions> suggestions, string currentUsername, string originalUsername) {
         if(originalUsername == currentUsername) {
            // Not changed
            return;
         }
         if(suggestions.TryGetValue(currentUsername, out CredentialSuggestions credentialSuggestions)) {
            credentialSuggestions.IncreaseUsage();
            if(credentialSuggestions.EncryptedPassword != EncryptedPassword) {
               credentialSuggestions.EncryptedPassword = EncryptedPassword;
            }
         } else {
            suggestions[currentUsername] = new CredentialSuggestions(0, EncryptedPassword);
         }
      }

      /// <summary>
      /// Uses whole days only, with 365-day years and 30-day months, so hours are dropped. For
      /// example, 400 days gives 1 year, 1 month (35 / 30) and 5 days.
      /// </summary>
      public void GetArchiveAfterDateParts(out int years, out int months, out int days)
      {
         years = ArchiveAfterTimeSpan.Days / 365;
         months = ArchiveAfterTimeSpan.Days % 365 / 30;
         days = (ArchiveAfterTimeSpan.Days % 365) % 30;
      }
      /// <summary>
      /// Creates the "Internal" folder beside the settings file and widens its access on every
      /// call, before returning the file path.
      /// </summary>
      private static string GetCurrentOldestsPathFromFilename(string filename)
      {
         string internalPath = Path.Combine(Path.GetDirectoryName(filename), "Internal");
         Directory.CreateDirectory(internalPath);
         MiscUtils.GiveEveryoneFullAccessToDirectory(internalPath);
         return Path.Combine(internalPath, "currentOldests.json");
      }

      /// <summary>
      /// Writes only the CurrentOldest dates as a plain array, so the order of items is the only
      /// link back to each profile. LoadCurrentOldests must get the items in the same order.
      /// </summary>
      public static void SaveCurrentOldests(string filename, IEnumerable<DownloadSetting> items)
      {
         IEnumerable<DateTime> currentOldests = items.Select(x => x.CurrentOldest);
         string json = JsonConvert.SerializeObject(currentOldests, Formatting.Indented);
         string path = GetCurrentOldestsPathFromFilename(filename);
         File.WriteAllText(path, json);
         MiscUtils.GiveEveryoneFullAccessToFile(path);
      }
      public static void SaveCurrentOldests()
      {
         // Profiles run by the service and the others are saved next to their own settings files,
         // split by UseService.
         SaveCurrentOldests(GetSettingsFullPath(true), Instances.Items.Where(x => x.UseService));
         SaveCurrentOldests(GetSettingsFullPath(false), Instances.Items.Where(x => !x.UseService));
      }

      /// <summary>
      /// Assigns dates by position. If the file lists fewer dates than there are items, the
      /// remaining items keep their current value; extra dates are ignored. A missing file changes
      /// nothing.
      /// </summary>
      public static void LoadCurrentOldests(string filename, IEnumerable<DownloadSetting> items)
      {
         string path = GetCurrentOldestsPathFromFilename(filename);
         if(!File.Exists(path)) {
            return;
         }
         string json = File.ReadAllText(path);
         DateTime[] currentOldests = JsonConvert.DeserializeObject<DateTime[]>(json);
         int i = 0;
         foreach(DownloadSetting setting in items) {
            if(i == currentOldests.Length) {
               break;
            }
            setting.CurrentOldest = currentOldests[i];
            i++;
         }
      }
   }
}
