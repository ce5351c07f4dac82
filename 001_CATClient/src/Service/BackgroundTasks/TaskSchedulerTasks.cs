/*
 * Runs one pass of the client's periodic maintenance when it is started by the Windows Task
 * Scheduler. DoTaskSchedulerTasks first runs ordered steps: a signal, the proxy wait, the
 * configuration download, the update check, the autostart entry, the browser extension policies
 * and the component removal. It then runs the upload, download, archive, printer, icon and log
 * tasks together. Pending jobs in TaskSchedulerJobManager, or the hourly flag, decide whether
 * configurations and updates are checked, and the hourly timestamp is saved only after the whole
 * pass. A first call may then wait until shortly before the next scheduled run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PrinoVan.Enums;
using PrinoVan.IoCHelper;
using PrinoVan.Properties;
using PrinoVan.Service;
using PrinoVan.Service.ConfigurationDownloader;
using PrinoVan.Utils;
using Microsoft.Win32.TaskScheduler;
using AutoUpdater.Net;
using Task = System.Threading.Tasks.Task;

namespace PrinoVan.Service.BackgroundTasks
{
  /// <summary>
  /// Holds no state of its own; shared state lives in App.CanExecuteHourlyJobs, Settings.Default
  /// and the pending jobs of TaskSchedulerJobManager.
  /// </summary>
  public static class TaskSchedulerTasks
  {
    /// <summary>
    /// Passed unchanged as the first argument of the Updater built in CheckForUpdate.
    /// </summary>
    private const string UPDATER_APPCAST_URL_TEMPLATE = @"https://updates.example/autoupdate/CAT-Client/info.xml###";
    /// <summary>
    /// Inno Setup command-line switches given to the downloaded installer: install without windows,
    /// suppress message boxes and write a setup log.
    /// </summary>
    private const string UPDATER_PARAMETERS = "/VERYSILENT /SUPPRESSMSGBOXES /LOG";

    /// <summary>
    /// Este método é chamado para realizar operações periódicas no CAT.Client
    /// </summary>
    public static async Task DoTaskSchedulerTasks( bool isFirstTaskSchedulerCall = true )
    {
      // The hourly flag is true when the last saved timestamp is at least one hour old. For
      // example, a last run at 10:00 and a current time of 11:05 compare 10:00 <= 10:05, so the
      // flag is true. At 10:40 it compares 10:00 <= 9:40, so the flag is false.
      App.CanExecuteHourlyJobs = Settings.Default.LastHourlyTimestamp <= DateTime.Now - new TimeSpan( 1, 0, 0 );
      Debug.WriteLine( $"{nameof( Settings.Default.LastHourlyTimestamp )}: {Settings.Default.LastHourlyTimestamp} => {nameof( App.CanExecuteHourlyJobs )}: {App.CanExecuteHourlyJobs}" );

      // Tasks that should not run concurrently
      BackgroundTaskHelper.ExecuteBackgroundTask( UpdateSignalService.SignalUpdate );
      // Configuration and update downloads come after this await, so they only start once the
      // proxy setup task has finished.
      await App.SetupProxyTask;
      await BackgroundTaskHelper.ExecuteBackgroundTaskAsync( CheckClientConfigurations ); // if updates exist, download config files
      // When an update is installed, its callback exits the process, so the later steps and the
      // timestamp save at the end are skipped for this pass.
      await BackgroundTaskHelper.ExecuteBackgroundTaskAsync( CheckForUpdate ); // no further task should run after this, because it ends if updates exist
      BackgroundTaskHelper.ExecuteBackgroundTask( SetupCATClientAutoStart ); // because the config file update can contain URL
      BackgroundTaskHelper.ExecuteBackgroundTask( () => SetupChromiumExtension( "Google\\Chrome", IoC.ConfigurationProvider.Instance.EnableChromePdfExtension ), "SetupChromiumExtension" );
      BackgroundTaskHelper.ExecuteBackgroundTask( () => SetupChromiumExtension( "Microsoft\\Edge", IoC.ConfigurationProvider.Instance.EnableChromePdfExtension ), "SetupChromiumExtension" );
      BackgroundTaskHelper.ExecuteBackgroundTask( () => SetupFirefoxExtension( IoC.ConfigurationProvider.Instance.EnableChromePdfExtension ), "SetupFirefoxExtension" );
      BackgroundTaskHelper.ExecuteBackgroundTask( () => DeleteAnyDesk(), "DeleteAnyDesk" );

      // Tasks that don't have to follow a sequence and can execute concurrently
      await Task.WhenAll(
        BackgroundTaskHelper.ExecuteBackgroundTaskAsync( () => UploadServiceHelper.BackgroundService.RunOnce( true ), "UploadService" ),
        BackgroundTaskHelper.ExecuteBackgroundTaskAsync( () => DownloadServiceHelper.BackgroundService.RunOnce( true ), "DownloadService" ),
        BackgroundTaskHelper.ExecuteBackgroundTaskAsync( ServerArchiveService.ServerArchiver.Start ),
        BackgroundTaskHelper.ExecuteBackgroundTaskAsync( GeneralBackgroundTasks.HandlePrinterChanges ),
        BackgroundTaskHelper.ExecuteBackgroundTaskAsync( DeleteUserDesktopCATIcons ),
        BackgroundTaskHelper.ExecuteBackgroundTaskAsync( DoTaskSchedulerLogFilesAndBackupTasks )
      );

      // The timestamp is saved only after all tasks above have run. If an exception or a process
      // exit happens first, the next pass still counts as hourly.
      if ( App.CanExecuteHourlyJobs )
      {
        var now = DateTime.Now;
        Debug.WriteLine( $"Setting {nameof( Settings.Default.LastHourlyTimestamp )} to {now}" );
        Settings.Default.LastHourlyTimestamp = now;
        Settings.Default.Save();
      }

      // Only the first call waits. A call with false returns as soon as the tasks are done.
      if ( isFirstTaskSchedulerCall )
      {
        await WaitUntilBeforeNextScheduler();
      }
    }

    private static async Task CheckClientConfigurations()
    {
      // Without a configuration token, no download is tried and any pending
      // CheckClientConfigurations job is kept.
      var configToken = IoC.SystemConfigurationProvider.Instance.ConfigToken;
      if ( string.IsNullOrEmpty( configToken ) )
      {
        Debug.WriteLine( "No config token. Not checking client configurations." );
        return;
      }

      // Downloads run either when a job was queued explicitly or when an hour has passed.
      if ( !TaskSchedulerJobManager.HasJob( TaskSchedulerJob.CheckClientConfigurations ) && !App.CanExecuteHourlyJobs )
      {
        Debug.WriteLine( "Not downloading configurations" );
        return;
      }

      // Tokens of 20 or more characters are refused; 19 characters is the longest accepted.
      if ( configToken.Length >= 20 )
      {
        Debug.WriteLine( $"Config Token must be shorter than 20 characters. Current length: {configToken.Length}" );
        return;
      }

      Debug.WriteLine( "Downloading configurations" );
      try
      {
        await ConfigurationDownloaderClient.CheckAndDownloadConfigurations();
        // The job is cleared only after a successful download. On an exception, the catch below
        // leaves it queued, so the next pass retries regardless of the hourly flag.
        TaskSchedulerJobManager.DeleteJob( TaskSchedulerJob.CheckClientConfigurations );
      }
      catch ( Exception e )
      {
        Debug.WriteLine( "Error trying to download configurations:" );
        Debug.WriteLine( e );
      }
    }

    private static async Task CheckForUpdate()
    {
      // Uses the same gate as CheckClientConfigurations, but with the Update job.
      if ( !TaskSchedulerJobManager.HasJob( TaskSchedulerJob.Update ) && !App.CanExecuteHourlyJobs )
      {
        Debug.WriteLine( "Not checking for updates" );
        return;
      }

      if ( App.IsInteractive )
      {
        Debug.WriteLine( "Interactive mode, not checking for updates." );
        return;
      }
      // The first callback answers true to every check for an available update. The second clears
      // the Update job and ends the process with exit code 0, so its return statement is never
      // reached.
      var updater = new Updater(
        UPDATER_APPCAST_URL_TEMPLATE,
        UPDATER_PARAMETERS,
        true,
        isUpdateAvailable =>
        {
          return Task.FromResult( true );
        },
        () =>
        {
          TaskSchedulerJobManager.DeleteJob( TaskSchedulerJob.Update );
          System.Environment.Exit( 0 );
          return Task.FromResult( true );
        },
        null,
        false
      );

      await updater.CheckAndInstallUpdate();
      // Reached only when the exit callback did not end the process, and it clears the job in that
      // case too.
      TaskSchedulerJobManager.DeleteJob( TaskSchedulerJob.Update );
    }

    private static void SetupCATClientAutoStart()
    {
      Debug.WriteLine( "Setting CAT Client AutoStart" );
      // The key is opened writable under HKLM, which needs administrative rights. The path is
      // quoted so that spaces in it survive, and /autostart is appended as its argument.
      using ( var key = Registry.LocalMachine.OpenSubKey( "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true ) )
      {
        key.SetValue( App.STARTUP_REG_VALUE_NAME, $"\"{MiscUtils.GetLauncherPathOrAppPath()}\" /autostart" );
      }
    }

    /// <summary>
    /// browserPolicy is the vendor path below HKLM\SOFTWARE\Policies. With install false, the
    /// extension is marked "removed" instead of being installed.
    /// </summary>
    private static void SetupChromiumExtension( string browserPolicy, bool install )
    {
      Debug.WriteLine( $"Setting up Browser extension in Policy: {browserPolicy}; Install: {install}" );
      var browserExtensionBasePath = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Assets", "BrowserExtension" );
      // The local folder as a file URI. It is added to the wildcard install_sources so that the
      // browser accepts extensions served from it.
      var updateRedirect = new Uri( browserExtensionBasePath ).AbsoluteUri;
      var updateManifestTemplatePath = Path.Combine( browserExtensionBasePath, "update-manifest.template.xml" );
      var updateManifestPath = Path.Combine( browserExtensionBasePath, "update-manifest.xml" );
      var updateManifestUrl = new Uri( updateManifestPath ).AbsoluteUri;
      // Takes only the path part of the file URI, not the full URI with its scheme, to fill the
      // {0} placeholder of the template.
      var crxPath = new Uri( Path.Combine( browserExtensionBasePath, "BraveraClientChromium.crx" ) ).AbsolutePath;
      // string.Format treats every brace in the template as a placeholder, so literal braces in
      // the XML must be doubled or the call throws a FormatException.
      var updateManifest = string.Format( File.ReadAllText( updateManifestTemplatePath ), crxPath );
      File.WriteAllText( updateManifestPath, updateManifest );

      // The manifest is rewritten above even when this returns false, that is, when removing and
      // no policy key exists.
      if ( !TryGetBrowserPolicyKey( browserPolicy, install, out RegistryKey policy ) )
      {
        return;
      }
      using ( policy )
      {
        // Update the ExtensionSettings, adding the extension ID
        var existingExtensionSettings = (string) policy.GetValue( "ExtensionSettings", "" );
        // Two entries: the wildcard entry allows installs from the local folder, and the
        // extension's own entry points its update URL at the local manifest.
        var additionalSettings = new JObject
                {
                    new JProperty( "*", new JObject( new JProperty( "install_sources", new JArray( updateRedirect ) ) ) ),
                    new JProperty(
                        App.CHROMIUM_EXTENSION_ID,
                        new JObject(
                            new JProperty( "installation_mode", install ? "normal_installed" : "removed" ),
                            new JProperty( "update_url", updateManifestUrl ),
                            new JProperty( "override_update_url", true ) ) )
                };
        JObject extensionSettings = ParseOrGetDefault( existingExtensionSettings );
        // With Union, an existing install_sources array keeps its items and gains the local folder
        // only if it is missing. Scalar properties of the extension entry are overwritten.
        extensionSettings.Merge( additionalSettings, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Union } );

        var newExtensionSettings = extensionSettings.ToString();
        // ToString writes indented JSON. A compact value already stored differs textually, so it
        // is rewritten once and then stays equal on later passes.
        if ( newExtensionSettings != existingExtensionSettings )
        {
          Debug.WriteLine( "Current ExtensionSettings: " + existingExtensionSettings );
          Debug.WriteLine( "Setting ExtensionSettings: " + newExtensionSettings );
          policy.SetValue( "ExtensionSettings", newExtensionSettings );
        }

        // Find element in AutoLaunchProtocolsFromOrigins that contains protocol set to "ilxclient" and update
        // Create AutoLaunchProtocolsFromOrigins if it didn't exist
        var existingOrigins = (string) policy.GetValue( "AutoLaunchProtocolsFromOrigins", "" );
        var autoLaunchProtocols = new JArray();

        try
        {
          // The default "" fails to parse, so a missing value falls through to the catch and the
          // empty array created above is used.
          autoLaunchProtocols = JArray.Parse( existingOrigins );
        }
        catch ( Exception e )
        {
          Debug.WriteLine( "Error parsing AutoLaunchProtocolsFromOrigins: " + existingOrigins );
          Debug.WriteLine( e );
        }

        // Picks the first array element that has a "protocol" property equal to "ilxclient". Other
        // elements are left untouched.
        JToken existingCATProtocol = autoLaunchProtocols.Where( i => i.Children<JProperty>().Where( j => j.Name == "protocol" && j.Value.ToString() == "ilxclient" ).Count() > 0 ).FirstOrDefault();
        var targetExtensionIds = new JArray( App.CHROMIUM_EXTENSION_URL, App.CHROMIUM_WEBSTORE_EXTENSION_URL );
        if ( existingCATProtocol != null )
        {
          // Replaces the whole allowed_origins list of that entry, dropping any origins that were
          // added by hand.
          existingCATProtocol[ "allowed_origins" ] = targetExtensionIds;
        }
        else
        {
          autoLaunchProtocols.Add( new JObject { new JProperty( "allowed_origins", targetExtensionIds ), new JProperty( "protocol", "ilxclient" ) } );
        }

        var newOrigins = autoLaunchProtocols.ToString();

        if ( newOrigins != existingOrigins )
        {
          Debug.WriteLine( "Current AutoLaunchProtocolsFromOrigins: " + existingOrigins );
          Debug.WriteLine( "Setting AutoLaunchProtocolsFromOrigins: " + newOrigins );
          policy.SetValue( "AutoLaunchProtocolsFromOrigins", newOrigins );
        }
      }

      // The native messaging host is registered only on install and always under Google\Chrome,
      // whichever browserPolicy was passed. Removal leaves an existing registration in place.
      if ( install )
      {
        CreateNativeMessagingHostRegistryKey( "Google\\Chrome", browserExtensionBasePath, "chrome_native_message_host.json" );
      }
    }

    private static void SetupFirefoxExtension( bool install )
    {
      const string browserPolicy = "Mozilla\\Firefox";
      Debug.WriteLine( $"Setting up Firefox extension in Policy: {browserPolicy}; Install: {install}" );
      string browserExtensionBasePath = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Assets", "BrowserExtension" );
      string updateRedirect = new Uri( browserExtensionBasePath ).AbsoluteUri;
      // Firefox reads this URI from install_url to fetch the .xpi from the local folder.
      string installUrl = new Uri( Path.Combine( browserExtensionBasePath, "BraveraClientFirefox.xpi" ) ).AbsoluteUri;

      if ( !TryGetBrowserPolicyKey( browserPolicy, install, out RegistryKey policy ) )
      {
        return;
      }
      using ( policy )
      {
        // Update the ExtensionSettings, adding the extension ID
        var existingExtensionSettings = (string) policy.GetValue( "ExtensionSettings", "" );
        var additionalSettings = new JObject
                {
                    new JProperty(
                        App.FIREFOX_EXTENSION_ID,
                        new JObject(
                            new JProperty( "installation_mode", install ? "normal_installed" : "blocked" ),
                            new JProperty( "install_url", installUrl ) ) )
                };
        JObject extensionSettings = ParseOrGetDefault( existingExtensionSettings );
        extensionSettings.Merge( additionalSettings, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Union } );
        // Strips the local folder from the wildcard sources that the Chromium setup added, if such
        // sources are present in this merged value.
        JObject newExtensionSettings = RemoveCatClientFromWildcard( extensionSettings );

        var newExtensionSettingsString = newExtensionSettings.ToString();
        if ( newExtensionSettingsString != existingExtensionSettings )
        {
          Debug.WriteLine( "Current ExtensionSettings: " + existingExtensionSettings );
          Debug.WriteLine( "Setting ExtensionSettings: " + newExtensionSettingsString );
          policy.SetValue( "ExtensionSettings", newExtensionSettings );
        }
      }

      if ( install )
      {
        CreateNativeMessagingHostRegistryKey( "Mozilla", browserExtensionBasePath, "firefox_native_message_host.json" );
      }

      // Runs for both install and removal, after the policy step, unless TryGetBrowserPolicyKey
      // returned false earlier.
      CreateFirefoxAutoConfig( install );
    }

    private static JObject ParseOrGetDefault( string existingExtensionSettings )
    {
      // Null, the empty default, invalid JSON and JSON that is not an object all produce a new
      // empty object, so the caller always gets an object it can merge into.
      try
      {
        if ( existingExtensionSettings != null )
        {
          return JObject.Parse( existingExtensionSettings );
        }
      }
      catch ( Exception e )
      {
        Debug.WriteLine( "Error parsing ExtensionSettings: " + existingExtensionSettings );
        Debug.WriteLine( e );
      }

      return new JObject();
    }

    private static JObject RemoveCatClientFromWildcard( JObject extensionSettings )
    {
      try
      {
        // When "*" or its install_sources is missing, a null reference is dereferenced below, and
        // the catch returns the settings unchanged.
        JObject wildcardEntry = (JObject) extensionSettings[ "*" ];
        JArray allowedSources = (JArray) wildcardEntry[ "install_sources" ];
        for ( int i = 0; i < allowedSources.Count; i++ )
        {
          if ( allowedSources[ i ].ToString().Contains( "CAT-Client" ) )
          {
            allowedSources.RemoveAt( i );
            // Steps back after a removal so that the element shifted into index i is checked too.
            // For ["x CAT-Client", "CAT-Client y", "z"], both first items are removed and "z"
            // stays.
            i--;
          }
        }

        if ( allowedSources.Count == 0 )
        {
          // An empty wildcard entry is dropped completely instead of being left with an empty
          // list.
          extensionSettings.Remove( "*" );
        }
      }
      catch ( Exception e )
      {
        Debug.WriteLine( $"Error removing CATClient from Wildcard: {extensionSettings}" );
        Debug.WriteLine( e );
      }

      return extensionSettings;
    }

    private static bool TryGetBrowserPolicyKey( string browserPolicy, bool install, out RegistryKey policy )
    {
      // Install creates the policy key if needed. Removal only opens an existing key, so removal
      // never creates a key. The caller owns and disposes the returned key.
      if ( install )
      {
        policy = MiscUtils.OpenOrCreateSubKey( Registry.LocalMachine, $@"SOFTWARE\Policies\{browserPolicy}" );
      }
      else
      {
        policy = Registry.LocalMachine.OpenSubKey( $@"SOFTWARE\Policies\{browserPolicy}", true );
        if ( policy == null )
        {
          Debug.WriteLine( $@"Pdf Extension disabled and ""HKLM\SOFTWARE\Policies\{browserPolicy}"" is null. Not creating Policy" );
          return false;
        }
      }

      return true;
    }

    private static void CreateNativeMessagingHostRegistryKey( string browserKey, string browserExtensionBasePath, string nativeMessageHostFilename )
    {
      Debug.WriteLine( $"Creating native messaging host for: {browserKey}" );
      // Opens the 64-bit registry view, so a 32-bit process writes to the native key and not to
      // the WOW6432Node copy.
      using ( RegistryKey localKey = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 ) )
      using ( RegistryKey software = localKey.OpenSubKey( "SOFTWARE", true ) )
      using ( RegistryKey nativeMessagingHostsKey = MiscUtils.OpenOrCreateSubKey( software, $@"{browserKey}\NativeMessagingHosts" ) )
      using ( RegistryKey nativeMessageHostKey = MiscUtils.OpenOrCreateSubKey( nativeMessagingHostsKey, @"de.bravera.cat.native_message_host" ) )
      {
        var value = Path.Combine( browserExtensionBasePath, nativeMessageHostFilename );
        Debug.WriteLine( $"Setting value to: {value}" );
        // An empty value name sets the key's default value, here the full path of the host
        // manifest JSON.
        nativeMessageHostKey.SetValue( "", value );
      }
    }

    private static void CreateFirefoxAutoConfig( bool install )
    {
      Debug.WriteLine( $"Setting up Firefox AutoConfig; Install: {install}" );
      string autoConfigPath = Path.Combine( MiscUtils.GetProgramFilesPath(), "Mozilla Firefox", "defaults", "pref", "autoconfig.js" );
      List<string> lines;
      // With no file and install false, the directory is still created before returning, and no
      // file is written.
      if ( File.Exists( autoConfigPath ) )
      {
        lines = File.ReadLines( autoConfigPath ).ToList();
      }
      else
      {
        lines = new List<string>();
        Directory.CreateDirectory( Path.GetDirectoryName( autoConfigPath ) );
        if ( !install )
        {
          return;
        }
      }
      var line = @"pref(""extensions.openPopupWithoutUserGesture.enabled"", true);";
      var linesModified = false;

      if ( install )
      {
        // Contains matches the line even inside a longer line, so a commented or extended copy
        // also counts as present and nothing is added.
        if ( !lines.Any( x => x.Contains( line ) ) )
        {
          lines.Add( line );
          linesModified = true;
        }
      }
      else
      {
        // Only the first matching line is removed. Further copies stay.
        for ( int i = 0; i < lines.Count; i++ )
        {
          if ( lines[ i ].Contains( line ) )
          {
            lines.RemoveAt( i );
            linesModified = true;
            break;
          }
        }
      }

      // The file is rewritten on every install or removal, even when linesModified is false.
      File.WriteAllLines( autoConfigPath, lines );
      if ( linesModified )
      {
        Debug.WriteLine( $"Added / Removed AutoConfig line" );
      }
      else
      {
        Debug.WriteLine( $"Didn't change AutoConfig" );
      }
    }

    private static Task DeleteUserDesktopCATIcons()
    {
      // User desktop shortcuts are only removed when the shared one exists, so users are not left
      // without any shortcut.
      if ( !DoesPublicDesktopCATIconExist() )
      {
        Debug.WriteLine( $"No CAT icon found on public Desktop. Not deleting user desktop icons" );
        return Task.CompletedTask;
      }

      return Task.Run( () =>
      {
        Debug.WriteLine( $"Deleting CAT Icons on every user's Desktop" );
        MiscUtils.IterateAllUsersRegistryKeys( userKey =>
        {
          // Takes the text after the first backslash of the key name. For "HKEY_USERS\X", this
          // gives "X", which is then looked up under ProfileList.
          string sid = userKey.Name.Substring( userKey.Name.IndexOf( '\\' ) + 1 );
          using ( var userShellFolders = Registry.LocalMachine.OpenSubKey( $"Software\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList\\{sid}" ) )
          {
            var profileImagePath = (string) userShellFolders.GetValue( "ProfileImagePath" );
            string desktopIconPath = Path.Combine( profileImagePath, "Desktop", "bravera Client.lnk" );
            if ( File.Exists( desktopIconPath ) )
            {
              Debug.WriteLine( $"Found desktop icon. Path: {desktopIconPath}" );
              File.Delete( desktopIconPath );
              Debug.WriteLine( $"Deleted desktop icon" );
            }
            else
            {
              Debug.WriteLine( $"Desktop icon doesn't exist: {desktopIconPath}" );
            }
          }
        } );
      } );
    }

    private static bool DoesPublicDesktopCATIconExist()
    {
      // Known folder ID of the Public Desktop, resolved through SHGetKnownFolderPath so the path
      // does not depend on the installation.
      Guid FOLDERID_PublicDesktop = Guid.Parse( "{C4AA340D-F20F-4863-AFEF-F87EF2E6BA25}" );
      var publicDesktop = NativeMethods.SHGetKnownFolderPath( FOLDERID_PublicDesktop, 0, IntPtr.Zero );
      string publicDesktopCATIconPath = Path.Combine( publicDesktop, "bravera Client.lnk" );

      return File.Exists( publicDesktopCATIconPath );
    }

    private static Task DoTaskSchedulerLogFilesAndBackupTasks()
    {
      // Runs on the thread pool in a fixed order: log cleanup, log folder permissions, then
      // configuration backup cleanup.
      return Task.Run( () =>
      {
        LogFileManager.CleanupLogFolders();
        LogFileManager.GiveEveryoneFullAccessToLogDirectories();
        ConfigurationFilesBackupUtils.CleanupBackups( MiscUtils.GetConfigPathProgramData() );
      } );
    }

    public static void DeleteAnyDesk( bool force = false )
    {
      // force skips the job check. Without a pending DeleteAnyDesk job, nothing is changed.
      if ( !force && !TaskSchedulerJobManager.HasJob( TaskSchedulerJob.DeleteAnyDesk ) )
        return;

      DeleteAnyDeskProgram();
      DeleteAnyDeskStartMenuLink();
      RemoveAnyDeskComponent();
      // The job is cleared only after all three steps complete. An exception in any of them leaves
      // it queued for the next pass.
      TaskSchedulerJobManager.DeleteJob( TaskSchedulerJob.DeleteAnyDesk );
    }

    private static void DeleteAnyDeskProgram()
    {
      //Remover AnyDesk Support
      MiscUtils.DeleteDirectoryIfExists( Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ProgramFilesX86 ), "AnyDesk Support" ), true );

      MiscUtils.DeleteDirectoryIfExists( Path.Combine( MiscUtils.GetProgramFilesPath(), "AnyDesk Support" ), true );
    }

    private static void DeleteAnyDeskStartMenuLink()
    {
      //Remover o link AnyDesk Support
      string startMenuAnyDeskPath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create ),
          "Microsoft", "Windows", "Start Menu", "Programs", "AnyDesk Support" );

      MiscUtils.DeleteDirectoryIfExists( startMenuAnyDeskPath, true );
    }

    private static void RemoveAnyDeskComponent()
    {
      //Remover componente AnyDesk do instalador do SIC (CAT-Client)
      using ( RegistryKey localKey = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 ) )
      using ( RegistryKey catInstallerKey = localKey.OpenSubKey( @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{1CC60A35-9EA7-4033-8029-C672A77E5E5C}_is1", true ) )
      {
        if ( catInstallerKey == null )
        {
          Debug.WriteLine( "CAT installer registry key is null" );
          return;
        }

        RemoveAnyDeskFromSelected( catInstallerKey );
        AddAnyDeskToDeselected( catInstallerKey );
      }
    }

    private static void RemoveAnyDeskFromSelected( RegistryKey catInstallerKey )
    {
      var selectedComponents = (string) catInstallerKey.GetValue( "Inno Setup: Selected Components" );
      if ( selectedComponents == null )
      {
        return;
      }

      var components = selectedComponents.Split( ',' ).ToList();
      // List.Remove drops only the first exact, case-sensitive match. For example,
      // "main,anydesk,docs" becomes "main,docs".
      var anydeskComponentFound = components.Remove( "anydesk" );
      if ( anydeskComponentFound )
      {
        var newSelectedComponents = string.Join( ",", components );
        catInstallerKey.SetValue( "Inno Setup: Selected Components", newSelectedComponents );
      }
    }

    private static void AddAnyDeskToDeselected( RegistryKey catInstallerKey )
    {
      var deselectedComponents = (string) catInstallerKey.GetValue( "Inno Setup: Deselected Components" );
      if ( deselectedComponents == null )
      {
        // A missing value is left missing and is not created.
        return;
      }

      var components = deselectedComponents.Split( ',' );
      var anydeskComponentDeselected = components.Contains( "anydesk" );
      if ( !anydeskComponentDeselected )
      {
        var toAppend = "anydesk";
        // Avoids a leading comma. "" becomes "anydesk", and "docs" becomes "docs,anydesk".
        if ( deselectedComponents.Length > 0 )
        {
          toAppend = $",{toAppend}";
        }
        var newDeselectedComponents = $"{deselectedComponents}{toAppend}";
        catInstallerKey.SetValue( "Inno Setup: Deselected Components", newDeselectedComponents );
      }
    }

    /// <summary>
    /// Uploading and downloading will start when files are changed in the file system watchers.
    /// When this happens, by waiting until the next scheduler execution, the processes have room to run uninterrupted
    /// </summary>
    private static async Task WaitUntilBeforeNextScheduler()
    {
      // Waiting only matters when an upload setting uses both the file system watcher and the
      // service. Otherwise the method returns at once.
      bool willExecuteTimeBased = Model.Setting<Model.UploadSetting>.Instances.Items.Any( x => x.UseFileSystemWatcher && x.UseService );
      if ( !willExecuteTimeBased )
      {
        Debug.WriteLine( "No FileSystemWatcher running. Not waiting for next TaskScheduler execution" );
        return;
      }

      if ( TryGetNextTaskSchedulerExecutionTimestamp( out DateTime? next ) )
      {
        // Stops 30 seconds before the next run. With the next run at 10:05:00 and the current time
        // 10:01:10, it waits 3 minutes 20 seconds.
        var runUntil = next.Value.AddSeconds( -30 );
        var now = DateTime.Now;
        var waitDuration = runUntil - now;
        // A next run that is already due, or within 30 seconds, gives zero or a negative duration,
        // and there is no wait.
        if ( waitDuration.Ticks > 0 )
        {
          Debug.WriteLine( $"Next scheduled Task execution: { next.Value }. Waiting { waitDuration }" );
          await Task.Delay( waitDuration );
        }
        else
        {
          Debug.WriteLine( $"Next scheduled Task execution: { next.Value }. Not waiting." );
        }
      }
    }

    private static bool TryGetNextTaskSchedulerExecutionTimestamp( out DateTime? next )
    {
      try
      {
        // Looks up the scheduled task by the name "CAT Client". A missing task means no wait at
        // all.
        using ( Microsoft.Win32.TaskScheduler.Task task = TaskService.Instance.GetTask( "CAT Client" ) )
        {
          if ( task == null )
          {
            Debug.WriteLine( "Could not get task. Not waiting" );
            next = null;
            return false;
          }

          next = task.NextRunTime;
          return true;
        }
      }
      catch ( Exception e )
      {
        Debug.WriteLine( $"Error trying to get TaskScheduler next execution time: {e}" );
        // On an error, an estimate is still returned as success, so the caller waits anyway.
        next = ApproximateNextTaskSchedulerExecutionTimestamp();
        return true;
      }
    }

    private static DateTime ApproximateNextTaskSchedulerExecutionTimestamp()
    {
      var now = DateTime.Now;
      int minute = now.Minute;
      int hour = now.Hour;
      // Rounds up to the next multiple of five minutes, and an exact multiple moves on by five.
      // For example, 10:15 becomes 10:20 and 10:57 becomes 11:00. Seconds are dropped.
      minute += 5 - minute % 5;
      if ( minute >= 60 )
      {
        hour += 1;
        minute = 0;
      }

      // Adding hours to midnight of today carries over correctly. For example, 23:58 gives hour 24
      // and minute 0, which is midnight of the next day.
      return new DateTime( now.Year, now.Month, now.Day ).AddHours( hour ).AddMinutes( minute );
    }
  }
}
