/*
 * Holds the service's persisted settings as one cached instance that is read from and written to a
 * JSON file in the program-data configuration folder. Instance calls Load on first access. Load
 * reads the file, or starts from an empty configuration, then moves values kept in legacy fields
 * into their current form before returning. Save writes whatever Instance currently holds back to
 * the same path. Only members marked JsonProperty are serialized, because the class opts in to
 * member serialization.
 */
using System;
using System.CodeDom;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using PrinoVan.Model;
using PrinoVan.Model.TcpPrinterConfig;
using PrinoVan.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Polly;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Helpers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ReactiveUI;

namespace PrinoVan.Service
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Configuration : ReactiveValidationObject<Configuration>
    {
        /// <summary>
        /// Collections start empty, so a missing file or JSON without these keys still gives lists
        /// that Load can iterate and append to.
        /// </summary>
        public Configuration()
        {
            LprPrinterQueues = new();
            TcpPrinterConfigs = new();
            SpoolListenerConfigs = new();
        }

        public const string SETTINGS_FILENAME = "Configuration.json";

        private static Configuration _instance;

        /// <summary>
        /// Loaded once on first read and then cached. Assigning replaces the cached object, and
        /// that object is what Save writes.
        /// </summary>
        public static Configuration Instance
        {
            get
            {
                if (_instance == null)
                {
                    Debug.WriteLine("Service config: " + GetSettingsFullPath());
                    _instance = Load();
                }
                
                return _instance;
            }
            set => _instance = value;
        }

        protected internal static string GetSettingsFullPath()
        {
            var cfgBase = PrinoVan.Utils.MiscUtils.GetConfigPathProgramData();
            return Path.Combine(cfgBase, SETTINGS_FILENAME);
        }

        /// <summary>
        /// Creates the folder first so a first save on a fresh machine succeeds. Then writes
        /// indented JSON and calls the helper that widens the file's access rights.
        /// </summary>
        protected static void SaveSettings(string filename, Configuration configuration)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filename));

            var contents = JsonConvert.SerializeObject(configuration, Formatting.Indented);
         
            PrinoVan.Utils.MiscUtils.SaveSettings(filename, contents, true, true);
            
            PrinoVan.Utils.MiscUtils.GiveEveryoneFullAccessToFile(filename);
        }

        public static void Save()
        {
            SaveSettings(GetSettingsFullPath(), _instance);
        }

        /// <summary>
        /// Loads the settings file specified by the argument, or returns a new configuration if it does not exist
        /// </summary>
        protected static Configuration LoadSettings(string filename)
        {
            // A missing file gives a default configuration with empty lists rather than an error.
            if (File.Exists(filename))
            {
                PrinoVan.Utils.MiscUtils.GiveEveryoneFullAccessToFile(filename);
                var fileContents = File.ReadAllText(filename);
                return JsonConvert.DeserializeObject<Configuration>(fileContents);
            }

            return new Configuration();
        }

        /// <summary>
        /// Runs in a fixed order: read, migrate the token, turn legacy queues and protocol into
        /// TcpPrinterConfigs, then clear the legacy fields. The converted configuration is only
        /// returned here; it reaches the file on the next Save.
        /// </summary>
        public static Configuration Load()
        {
            var configuration = LoadSettings(GetSettingsFullPath());

            try
            {
                // Copies the old per-user token to the default printer only when that printer has
                // no token and the old value is longer than five characters. It then nulls and
                // saves the old value so later loads skip this step.
                if (PrinterSetting.DefaultCatPrinter?.InterfaceToken == null && Properties.Settings.Default.InterfaceToken != null && Properties.Settings.Default.InterfaceToken.Length > 5)
                {
                    PrinterSetting.DefaultCatPrinter.InterfaceToken = Properties.Settings.Default.InterfaceToken;
                    PrinterSetting.Save();

                    Properties.Settings.Default.InterfaceToken = null; // Prevent conflicts with old user.config forever
                    Properties.Settings.Default.Save();
                }
            }
            catch (Exception e)
            {
                // Any exception here is logged and ignored, so a failed migration does not stop
                // the configuration from loading.
                Debug.WriteLine($"Failed to migrate InterfaceToken from user.config. Skipping migration. Error: {e}");
            }

            foreach (var queue in configuration.LprPrinterQueues)
            {
                // Each legacy queue name/token pair becomes an LPR entry unless one with that
                // queue name already exists. Example: {"office": "tok1"} with no match adds
                // QueueName office and InterfaceToken tok1.
                if (!configuration.TcpPrinterConfigs.Any(x => x is LprTcpPrinterConfig lprConfig && lprConfig.QueueName == queue.Key))
                {
                    configuration.TcpPrinterConfigs.Add(new LprTcpPrinterConfig
                    {
                        QueueName = queue.Key,
                        InterfaceToken = queue.Value
                    });
                }
            }

            // A legacy raw-protocol setting becomes one raw listener on the standard raw port,
            // using the default printer's token. It is skipped if such a listener is already
            // present.
            if (TcpPrinterProtocolUtils.IsRaw(configuration.TcpPrinterProtocol) && !configuration.TcpPrinterConfigs.Any(x => x is RawTcpPrinterConfig { IncomingPort: TcpPrinterProtocolUtils.RAW_PORT }))
            {
                configuration.TcpPrinterConfigs.Add(new RawTcpPrinterConfig
                {
                    IncomingPort = TcpPrinterProtocolUtils.RAW_PORT,
                    InterfaceToken = PrinterSetting.DefaultCatPrinter?.InterfaceToken
                });
            }
      
            // Clearing the legacy fields means the next Save drops them, so the conversions above
            // run only while the file still holds them.
            configuration.LprPrinterQueues?.Clear();
            configuration.TcpPrinterProtocol = null;
         
            return configuration;
        }

        [JsonProperty]
        [ReactiveUI.Fody.Helpers.Reactive]
        [Obsolete("Moved to PrinterSettings")]
        // ReSharper disable once InconsistentNaming
        public string InterfaceToken { get; set; }

        [JsonProperty]

        [ReactiveUI.Fody.Helpers.Reactive]
        [Obsolete("Moved to PrinterSettings")]
        public bool PrintOnUpload
        {
            get;
            set;
        }

        [Reactive]
        [JsonProperty]
        [Obsolete("Moved to PrinterSettings (RelayPrinter)")]
        public string SelectedPrinter { get; set; }

        [JsonProperty]
        [Reactive]
        [Obsolete("Moved to TcpPrinterConfigs")]
        public string TcpPrinterProtocol { get; set; }

        [JsonProperty]
        [Reactive]
        [Obsolete("Moved to TcpPrinterConfigs")]
        public Dictionary<string, string> LprPrinterQueues { get; set; }

        [JsonProperty]
        [Reactive]
        public List<TcpPrinterConfigBase> TcpPrinterConfigs { get; set; }

        [JsonProperty]
        [Reactive]
        public List<SpoolListenerConfig> SpoolListenerConfigs { get; set; }

        [JsonProperty]

        [ReactiveUI.Fody.Helpers.Reactive]
        public string LastUsedNfcReaderName { get; set; }

        [JsonProperty]
        [Reactive]
        [Obsolete("Moved to SystemConfiguration")]
        public string ServerSchemeHost { get; set; }

        [JsonProperty]
        [Reactive]
        [Obsolete("Moved to SystemConfiguration")]
        public string ProxyUrl { get; set; }

        [JsonProperty]
        [Reactive]
        [Obsolete("Moved to SystemConfiguration")]
        public string ProxyUser { get; set; }

        [JsonProperty]
        [Reactive]
        [Obsolete("Moved to SystemConfiguration")]
        public string ProxyPassword { get; set; }

        [JsonProperty]
        [Reactive]
        public bool HandlePrinterChangesOnSave { get; set; }
        
        [JsonProperty]
        [Reactive]
        public bool EnableChromePdfExtension { get; set; }

  
        [JsonProperty]
        [Reactive]
        public bool EnableDebugMode { get; set; }
        
        public Configuration Clone()
        {
            // MemberwiseClone copies field values only, so the clone shares the same list and
            // dictionary objects as the original; edits through either are visible in both.
            return (Configuration)MemberwiseClone();
        }
    }
}
