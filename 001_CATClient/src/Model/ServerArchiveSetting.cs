/*
 * A service-run job that archives data for an interface token into TargetPath at a daily time.
 * Each job has a Guid that is persisted with its settings. The time of its last run is kept apart,
 * in a ProgramData "Internal" file keyed by that Guid, so runs can be recorded without rewriting
 * the settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

using PrinoVan.Utils;

namespace PrinoVan.Model
{
   [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
   public class ServerArchiveSetting : Setting<ServerArchiveSetting>
   {
      public const string SETTINGS_FILENAME = "ServerArchiveSettings.json";

      protected static string SettingsFilename { get; } = SETTINGS_FILENAME;

      private string m_interfaceToken;
      private string m_targetPath;
      private TimeSpan m_dailyExecutionTime;
      private DateTime m_lastExecution;

      public string InterfaceToken {
         get => m_interfaceToken;
         set => this.RaiseAndSetIfChanged(ref m_interfaceToken, value);
      }
      public string TargetPath {
         get => m_targetPath;
         set => this.RaiseAndSetIfChanged(ref m_targetPath, value);
      }
      /// <summary>
      /// A new Guid is made on construction, and deserialization overwrites it with the stored one.
      /// That keeps matching in LoadLastExecutions stable across restarts.
      /// </summary>
      public Guid Id { get; set; } = Guid.NewGuid();
      public TimeSpan DailyExecutionTime {
         get => m_dailyExecutionTime;
         set => this.RaiseAndSetIfChanged(ref m_dailyExecutionTime, value);
      }
      /// <summary>
      /// Not in the settings JSON; persisted through SaveLastExecutions and LoadLastExecutions.
      /// </summary>
      [JsonIgnore] public DateTime LastExecution {
         get => m_lastExecution;
         set => this.RaiseAndSetIfChanged(ref m_lastExecution, value);
      }

      public ServerArchiveSetting()
      {
         UseService = true;
      }

      public static void SaveLastExecutions()
      {
         string internalPath = Path.Combine(MiscUtils.GetConfigPathProgramData(), "Internal");
         string path = Path.Combine(internalPath, "ServerArchiveExecutions.json");
         // Saves every loaded instance, as pairs of Id and last execution time.
         string json = JsonConvert.SerializeObject(Instances.Items.Select(x => x.ToLastExecutionInfo()), Formatting.Indented);
         Directory.CreateDirectory(Path.GetDirectoryName(path));
         File.WriteAllText(path, json);
         MiscUtils.GiveEveryoneFullAccessToFile(path);
      }
      public static void LoadLastExecutions(IEnumerable<ServerArchiveSetting> items)
      {
         string internalPath = Path.Combine(MiscUtils.GetConfigPathProgramData(), "Internal");
         string path = Path.Combine(internalPath, "ServerArchiveExecutions.json");
         if(!File.Exists(path)) {
            return;
         }
         string json = File.ReadAllText(path);
         LastExecutionInfo[] lastExecutions = JsonConvert.DeserializeObject<LastExecutionInfo[]>(json);
         foreach(ServerArchiveSetting item in items) {
            // Matches by Id, not by position. An item with no stored entry gets the default
            // struct, so its LastExecution is reset to DateTime.MinValue.
            LastExecutionInfo lastExecutionInfo = lastExecutions.FirstOrDefault(x => x.Id == item.Id);
            item.LastExecution = lastExecutionInfo.LastExecution;
         }
      }

      private LastExecutionInfo ToLastExecutionInfo()
      {
         return new LastExecutionInfo(Id, LastExecution);
      }

      /// <summary>
      /// Json.NET fills this read-only struct through the constructor, whose parameter names match
      /// the properties.
      /// </summary>
      private readonly struct LastExecutionInfo
      {
         public Guid Id { get; }
         public DateTime LastExecution { get; }

         public LastExecutionInfo(Guid id, DateTime lastExecution)
         {
            Id = id;
            LastExecution = lastExecution;
         }
      }
   }
}
