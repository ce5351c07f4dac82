using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrinoVan.Utils;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PrinoVan.Model
{
    /// <summary>
    /// Settings for a user or service upload.
    /// </summary>
    [JsonObject( MemberSerialization.OptOut)]
    public class UploadSetting : Setting<UploadSetting>
    {
        public const string SETTINGS_FILENAME = "UploadSettings.json";
        /// <summary>
        /// Setting&lt;TSelf&gt; reads this by name through reflection as a static non-public
        /// property. Renaming it, or making it public or an instance member, breaks loading and
        /// saving.
        /// </summary>
        protected new static string SettingsFilename { get; } = SETTINGS_FILENAME;

        /// <summary>
        /// Just a randomly generated new identifier, so objects can be serialized more reliably.
        /// Was based on ATT_TOKEN, used to be ProcessID; can't remove it because it's been serialized, and it would break the timestamp storage.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// InterfaceToken: Unique identifier for the interface, configured there
        /// </summary>
        public string InterfaceToken
        {
            get => m_interfaceToken;
            set => this.RaiseAndSetIfChanged( ref m_interfaceToken, value);
        }
        private string m_interfaceToken;

        /// <summary>
        /// Source Path: Where to look for incoming files from the printers
        /// </summary>
        public string SourcePath
        {
            get => m_sourcePath;
            set => this.RaiseAndSetIfChanged( ref m_sourcePath, value);
        }
        private string m_sourcePath;

        /// <summary>
        /// Processed Target Path: Where to store essential source files that are being uploaded.
        /// </summary>
        public string ProcessedTargetPath
        {
            get => m_processedTargetPath;
            set => this.RaiseAndSetIfChanged( ref m_processedTargetPath, value);
        }
        private string m_processedTargetPath;

        /// <summary>
        /// File Pattern replacements: Pattern replacement for the incoming target path (in .net regex syntax)
        /// </summary>        
        public string FilePatternRegex
        {
            get => m_filePatternRegex;
            set => this.RaiseAndSetIfChanged( ref m_filePatternRegex, value);
        }
        private string m_filePatternRegex;

        /// <summary>
        /// File Pattern: For which files to look
        /// </summary>
        public string WindowsFilePattern
        {
            // Null or whitespace reads back as "*.*", so serialization writes "*.*" instead of an
            // empty value. The setter compares the stored field, not the getter's result.
            get => string.IsNullOrWhiteSpace( m_windowsFilePattern) ? "*.*" : m_windowsFilePattern;
            set => this.RaiseAndSetIfChanged( ref m_windowsFilePattern, value);
        }
        private string m_windowsFilePattern;

        /// <summary>
        /// Owner: Whose client name to set during computation
        /// </summary>
        public string Owner
        {
            get => m_owner;
            set => this.RaiseAndSetIfChanged( ref m_owner, value);
        }
        private string m_owner;
        
        /// <summary>
        /// Extra components used to parse files before compuation.
        /// </summary>
        public string DataExtractor
        {
            get => m_dataExtractor;
            set => this.RaiseAndSetIfChanged( ref m_dataExtractor, value);
        }
        /// <summary>
        /// This default applies only through the parameterless constructor. A file without this key
        /// passes null to the JSON constructor, which then overwrites it.
        /// </summary>
        private string m_dataExtractor = "NONE";
        
        /// <summary>
        /// Don't move; keep every source file at it is
        /// </summary>
        public bool DontMoveFiles
        {
            get => m_dontMoveFiles;
            set => this.RaiseAndSetIfChanged( ref m_dontMoveFiles, value);
        }
        private bool m_dontMoveFiles;

        /// <summary>
        /// Alternative new file processing mode (with DontMoveFiles): a file is new if it was written after LastUploadTimestamp, instead of by its archive attribute.
        /// </summary>
        public bool UseTimestampToFindNewFiles
        {
            get => m_useTimestampToFindNewFiles;
            set => this.RaiseAndSetIfChanged( ref m_useTimestampToFindNewFiles, value);
        }
        private bool m_useTimestampToFindNewFiles;

        /// <summary>
        /// Use file system watcher for real-time detection of new files.
        /// </summary>
        public bool UseFileSystemWatcher
        {
            get => m_useFileSystemWatcher;
            set => this.RaiseAndSetIfChanged( ref m_useFileSystemWatcher, value);
        }
        /// <summary>
        /// This default and the ones below are kept when a file lacks the key, because these
        /// properties are not constructor parameters.
        /// </summary>
        private bool m_useFileSystemWatcher = true;

        /// <summary>
        /// Delay time in seconds between detection of new file and uploading it to the server.
        /// </summary>
        [JsonProperty]
        public int UploadDelay
        {
            get => m_uploadDelay;
            set => this.RaiseAndSetIfChanged( ref m_uploadDelay, value);
        }
        private int m_uploadDelay = 20;

        /// <summary>
        ///  Alternative foldering mechanism: Put every uploaded file in "YYYY-MM-DD" format into its own directory in the target.
        /// </summary>
        [JsonProperty]
        public bool NestWithWriteTimestamp
        {
            get => m_nestWithWriteTimestamp;
            set => this.RaiseAndSetIfChanged( ref m_nestWithWriteTimestamp, value);
        }
        private bool m_nestWithWriteTimestamp = true;

        /// <summary>
        /// Last detection timestamp to ensure new files are identified correctly.
        /// </summary>
        [JsonIgnore]
        public System.DateTime LastUploadTimestamp { get; set; } = System.DateTime.Now.ToUniversalTime();
        
        /// <summary>
        /// Constructor, set defaults.
        /// </summary>
        public UploadSetting() : base()
        {
            // Owner defaults to the domain and name of the account running the process.
            Owner = Environment.UserDomainName + "\\" + Environment.UserName;
        }

        /// <summary>
        /// Constructor, set defaults.
        /// </summary>
        [JsonConstructor]
        public UploadSetting( string interfaceToken,
            string sourcePath, string processedTargetPath, string filePatternRegex, string windowsFilePattern, 
            string owner, string dataExtractor)
        {
            InterfaceToken  = interfaceToken;
            SourcePath = sourcePath;
            ProcessedTargetPath = processedTargetPath;
            FilePatternRegex = filePatternRegex;
            WindowsFilePattern = windowsFilePattern;
            Owner = owner;
            DataExtractor = dataExtractor;
        }
        
        #region Last Upload Timestamps
        
        /// <summary>
        /// Generate internal filepath for storage of the last uploaded file timestamp.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private static string GetLastUploadTimestampPathFromFilename( string filename)
        {
            // The folder sits beside the given settings file, so service and user contexts keep
            // separate timestamp files. It is created and opened to everyone on every call, loads
            // included.
            var internalDir = Path.Combine( Path.GetDirectoryName( filename), "Internal");
            Directory.CreateDirectory( internalDir);            
            MiscUtils.GiveEveryoneFullAccessToDirectory( internalDir);
            var lastUploadTimestampPath = Path.Combine( internalDir, "LastUploadTimestamp.json");
            return lastUploadTimestampPath;
        }

        /// <summary>
        /// Store last upload timestamp for all setting instances.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="items"></param>
        public static void SaveLastUploadTimestamps( string filename, IEnumerable<UploadSetting> items)
        {
            // Keyed by Id rather than by position, so reordering settings does not misassign
            // timestamps.
            var settings = items.Select( x => new LastUploadInfo(x.Id, x.LastUploadTimestamp));
            var serialized = JsonConvert.SerializeObject( settings, Formatting.Indented);
            var lastUploadTimestampPath = GetLastUploadTimestampPathFromFilename( filename);
            
            MiscUtils.SaveSettings( lastUploadTimestampPath, serialized, false, false);
            MiscUtils.GiveEveryoneFullAccessToFile( lastUploadTimestampPath);
        }
        
        public static void SaveLastUploadTimestamps()
        {
            // Each context's timestamps go beside the settings file its items belong to.
            SaveLastUploadTimestamps( GetSettingsFullPath( true),  Instances.Items.Where( x => x.UseService));
            SaveLastUploadTimestamps( GetSettingsFullPath( false), Instances.Items.Where( x => !x.UseService));
        }

        /// <summary>
        /// Read last uploaded timestamps for all settings. Switches to timestamps in UTC.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="items"></param>
        public static void LoadLastUploadTimestamps( string filename, IEnumerable<UploadSetting> items)
        {
            var lastUploadTimestampPath = GetLastUploadTimestampPathFromFilename( filename);

            // Without a timestamp file, every item keeps its construction-time default.
            if( !File.Exists( lastUploadTimestampPath))
                return;
            
            var rawJson = File.ReadAllText( lastUploadTimestampPath);
            try
            {
                // A legacy file holding a bare array of timestamps fails here with
                // JsonSerializationException and is handled below.
                var lastUploadInfos = JsonConvert.DeserializeObject<LastUploadInfo[]>( rawJson);
                foreach( var item in items)
                {
                    // LastUploadInfo is a struct, so FirstOrDefault returns a default value rather
                    // than null when nothing matches. Comparing the Id again filters that case
                    // out.
                    var lui = lastUploadInfos.FirstOrDefault( x => x.Id == item.Id);
                    if( lui.Id == item.Id)
                        item.LastUploadTimestamp = lui.LastUploadTimestamp;
                }
            }
            catch( JsonSerializationException)
            {
                // Moving from SystemProcessID/GUID to new Ids (at version 2.3.2) was introduced with issues for beta users.
                // Fall back to ordered list of timestamps in case we have legacy format.
                var lastUploadTimestamps = JsonConvert.DeserializeObject<DateTime[]>( rawJson);
                // The legacy format is positional: the i-th timestamp goes to the i-th item in
                // load order. The loop stops after the last timestamp, leaving any further items
                // at their defaults.
                int i = 0;
                foreach( var item in items)
                {
                    item.LastUploadTimestamp = lastUploadTimestamps[i];
                    i++;
                    if( i == lastUploadTimestamps.Length) break;
                }
                
                // Rewrites the file in the Id-keyed format so later loads take the normal path.
                SaveLastUploadTimestamps( filename, items);
            }
        }
        
        /// <summary>
        /// Json wrapper for the last upload timestamp of each processes setting.
        /// </summary>
        private readonly struct LastUploadInfo
        {
            /// <summary>
            /// These property names are the JSON keys in the timestamp file; renaming them stops
            /// existing entries from matching.
            /// </summary>
            public Guid Id { get; }
            public System.DateTime LastUploadTimestamp { get; }

            public LastUploadInfo( Guid id, System.DateTime lastUploadTimestamp)
            {
                Id = id;
                LastUploadTimestamp = lastUploadTimestamp;
            }
        }

        #endregion
    }
}
