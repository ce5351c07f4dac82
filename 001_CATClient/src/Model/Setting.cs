using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using PrinoVan.Utils;
using DynamicData;
using Newtonsoft.Json;
using ReactiveUI;

// ReSharper disable StaticMemberInGenericType

namespace PrinoVan.Model
{
    /// <summary>
    /// Base class, required to separate setting instances into types and to ease maintaining a SourceList of instances for this type of setting.
    /// </summary>
    /// <typeparam name="TSelf">The actual setting type, required to maintain separate lists in derived classes.</typeparam>
    public abstract class Setting<TSelf> : ReactiveObject, IEditableObject where TSelf : Setting<TSelf>
    {
        /// <summary>
        /// Not serialized, so each load assigns a fresh Guid, stable only for the lifetime of the
        /// loaded instance. Types that need a persisted id declare their own, as UploadSetting
        /// does.
        /// </summary>
        [JsonIgnore]
        public Guid Id { get; set; } = Guid.NewGuid();

        #region File names / path handling

        /// <summary>
        /// Static fields in a generic type exist once per TSelf, so each setting type tracks its
        /// own files. MinValue also means "file absent", so when neither file exists the first
        /// check sees no change and nothing is loaded.
        /// </summary>
        private static System.DateTime userSettingsFileModified = DateTime.MinValue;
        private static System.DateTime serviceSettingsFileModified = DateTime.MinValue;

        /// <summary>
        /// Specific file name for a specific type of setting, Provided by derived class via "SettingsFilename" property
        /// </summary>
        private static string s_settingsFilename;
        protected static string SettingsFilename
        {
            get
            {
                // Reads the static non-public SettingsFilename that TSelf declares to hide this
                // one. Without FlattenHierarchy the base property is not found, so a derived type
                // lacking its own declaration makes GetValue run on null and throw. The result is
                // cached per TSelf after the first read.
                if( s_settingsFilename == null)
                    s_settingsFilename = (string) typeof(TSelf).GetProperty( nameof( SettingsFilename), BindingFlags.Static | BindingFlags.NonPublic).GetValue( null);
                return s_settingsFilename;
            }
        }

        /// <summary>
        /// Full path for given type of setting, used to store instances of this setting type. Applies to either service or user context.
        /// </summary>
        /// <param name="isService"></param>
        /// <returns></returns>
        protected static string GetSettingsFullPath( bool isService)
        {
            // Service settings live under the ProgramData config path and user settings under the
            // user's config path; both use the same file name.
            var settingdir = isService ? Utils.MiscUtils.GetConfigPathProgramData() : Utils.MiscUtils.GetConfigPathUser();
            return Path.Combine( settingdir, SettingsFilename);
        }

        #endregion

        #region Instance handling

        private static SourceList<TSelf> _instances;
        
        /// <summary>
        /// Main access point to retrieve setting (an instance of its derived type) from. Contains both service settings and user settings.
        /// </summary>
        public static SourceList<TSelf> Instances
        {
            get
            {
                if( _instances == null)
                {
                    // If two threads race here, CompareExchange keeps only the first list and
                    // drops the other. The Debug lines may print more than once.
                    System.Threading.Interlocked.CompareExchange( ref _instances, new SourceList<TSelf>(), null);
                    Debug.WriteLine( typeof( TSelf).Name + " Service config: " + GetSettingsFullPath( true));
                    Debug.WriteLine( typeof( TSelf).Name + " User config: " + GetSettingsFullPath( false));
                }

                // Every read of Instances checks both files' write times. If either differs from
                // the recorded time, all instances are replaced by freshly loaded objects.
                // References obtained earlier are then no longer in the list, and unsaved
                // in-memory changes are dropped.
                lock (_instances)
                {
                    if( AreSettingsChanged())
                    {
                        Debug.WriteLine( typeof( TSelf).Name + " changed, reloading");
                        _instances.Clear();
                        _instances.AddRange( Load());
                        // Recorded after loading so the next read does not reload again.
                        StoreFileModificationTimes();
                    }
                    return _instances;
                }
            }
        }

        /// <summary>
        /// Load that specific instance of setting type - either service or user context. Not a per-instance boolean as it is applied to every instance of that setting type.
        /// </summary>
        [JsonIgnore]
        public bool UseService
        {
            get => m_useService;
            set => this.RaiseAndSetIfChanged( ref m_useService, value);
        }
        private bool m_useService = false;

        /// <summary>
        /// Contains both service and user settings - but settings that were written from the user session all have UseService = false, and vice versa.
        /// </summary>
        public static List<TSelf> Load()
        {
            // User settings come first, then service settings, each tagged with its UseService
            // value.
            var list = LoadSettingsForContext( false).ToList();
            list.AddRange(LoadSettingsForContext( true));
            return list;
        }
        internal static IEnumerable<TSelf> LoadSettingsForContext( bool isService)
        {
            return LoadSettings( GetSettingsFullPath( isService)).Select( s => { s.UseService = isService; return s;});
        }

        /// <summary>
        /// Store service settings in service context, and user settings in user context.
        /// </summary>
        public static void Save()
        {
            // Reading Instances can itself trigger a reload if a file changed on disk since the
            // last load; in that case the reloaded contents are what get written.
            IEnumerable<TSelf> items = Instances.Items;

            // Each file receives only the items whose UseService matches it. Write times are
            // recorded after each write, so this process's own writes are not taken as an external
            // change on the next Instances read.
            SaveSettings( GetSettingsFullPath( true), items, true);
            StoreFileModificationTimes();
            SaveSettings( GetSettingsFullPath( false), items, false);
            StoreFileModificationTimes();
        }

        #endregion

        #region De/serialization

        protected static void SaveSettings( string filename, IEnumerable<TSelf> items, bool useService)
        {
            // Check existence of settings directory
            Directory.CreateDirectory( Path.GetDirectoryName( filename));
            
            // Write settings to disk
            var settings = items.Where( x => x.UseService == useService && !x.IsEditing);
            var serialized = JsonConvert.SerializeObject( settings, Formatting.Indented);

            MiscUtils.SaveSettings( filename, serialized, true, true);
            MiscUtils.GiveEveryoneFullAccessToFile( filename);

            // Special case: Download service, store last_oldests
            if( settings is IEnumerable<DownloadSetting> download)
                DownloadSetting.SaveCurrentOldests( filename, download);

            if( settings is IEnumerable<UploadSetting> upload)
                UploadSetting.SaveLastUploadTimestamps( filename, upload);
        }

        public static bool AreSettingsChanged()
        {
            string userSettingsFile = GetSettingsFullPath( false);
            string serviceSettingsFile = GetSettingsFullPath( true);
            
            System.DateTime serviceSettingsFileLastModified = File.Exists( serviceSettingsFile) ? File.GetLastWriteTime( serviceSettingsFile) : DateTime.MinValue;
            System.DateTime userSettingsFileLastModified    = File.Exists( userSettingsFile) ? File.GetLastWriteTime( userSettingsFile) : DateTime.MinValue;

            // Only equality with the recorded value is tested, so any difference counts as a
            // change, including an older time.
            return (serviceSettingsFileLastModified != serviceSettingsFileModified || userSettingsFileLastModified != userSettingsFileModified);
        }
        
        protected static void StoreFileModificationTimes()
        {
            string userSettingsFile = GetSettingsFullPath( false);
            string serviceSettingsFile = GetSettingsFullPath( true);

            if( File.Exists( serviceSettingsFile) )
                serviceSettingsFileModified = File.GetLastWriteTime( serviceSettingsFile);
            else serviceSettingsFileModified = DateTime.MinValue;

            if( File.Exists( userSettingsFile))
                userSettingsFileModified = File.GetLastWriteTime( userSettingsFile);
            else userSettingsFileModified = DateTime.MinValue;
        }
        
        protected static IEnumerable<TSelf> LoadSettings(string filename)
        {
            if( File.Exists( filename))
            {
                MiscUtils.GiveEveryoneFullAccessToFile( filename);
                var rawJson = File.ReadAllText( filename);
                // A file that deserializes to null yields an empty list; malformed JSON throws to
                // the caller.
                var settings = JsonConvert.DeserializeObject<List<TSelf>>( rawJson) ?? new List<TSelf>();
                Debug.WriteLine( $"Loading from {filename}: Read {rawJson.Length} characters, {settings.Count} entries");

                // Special case: Download service, read last_oldests
                if( settings is IEnumerable<DownloadSetting> download)
                    DownloadSetting.LoadCurrentOldests( filename, download);

                // Special case: Server archive, read last execution timestamps
                if( settings is IEnumerable<ServerArchiveSetting> archive)
                    ServerArchiveSetting.LoadLastExecutions( archive);

                // Special case: Upload Service, read last_uploaded information
                if( settings is IEnumerable<UploadSetting> upload)
                    UploadSetting.LoadLastUploadTimestamps( filename, upload);

                return settings;
            }
            Debug.WriteLine( $"Loading from {filename}: No file, creating new list");
            return new List<TSelf>();
        }

        #endregion

        #region IEditable

        private TSelf _editableOriginalState = default( TSelf);
        [JsonIgnore]
        public bool IsEditing => _editableOriginalState != null;

        public void BeginEdit()
        {
            // This is a shallow copy, so reference-typed values are shared with the snapshot.
            // Changes made inside a referenced object are not undone by CancelEdit. Calling
            // BeginEdit again replaces the snapshot with the current state.
            _editableOriginalState = (TSelf) MemberwiseClone();
        }

        public void EndEdit()
        {
            // Receives null if BeginEdit was never called.
            OnEditingEnd( _editableOriginalState);
            _editableOriginalState = default( TSelf);
        }

        public void CancelEdit()
        {
            if( _editableOriginalState == null )
                return;

            // Only public writable properties are restored, through their setters, so change
            // notifications fire. State held only in fields or read-only properties stays as
            // edited.
            foreach( var prop in GetType().GetProperties( BindingFlags.Instance | BindingFlags.Public ) )
            {
                if( prop.CanWrite )
                    prop.SetValue( this, prop.GetValue( _editableOriginalState ) );
            }
            _editableOriginalState = default( TSelf);
        }

        /// <summary>
        /// Returns a new setting instance (of the same dynamic type) with the same initialization as this instance. 
        /// <remarks>
        /// Caution: This never checks / sets the Id property! Users of this method need to determine if and when the Id should be set to a different value!
        /// </remarks>
        /// </summary>
        /// <returns></returns>
        public TSelf Clone()
        {
            // Requires a public parameterless constructor on TSelf. Id has a public setter, so the
            // clone carries the source's Id until the caller changes it. Values are copied
            // shallowly.
            var clone = Activator.CreateInstance<TSelf>();
            foreach( var prop in GetType().GetProperties( BindingFlags.Instance | BindingFlags.Public ) )
            {
                if( prop.CanWrite )
                    prop.SetValue( clone, prop.GetValue( this ) );
            }
            return clone;
        }


        protected virtual void OnEditingEnd( TSelf editableOriginalState) {}

        #endregion

    }
}
