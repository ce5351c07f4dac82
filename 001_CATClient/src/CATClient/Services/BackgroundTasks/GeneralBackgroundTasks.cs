/*
 * Holds maintenance jobs that App starts in the background or from command-line modes. They keep
 * the autostart entry pointed at the launcher, apply a configuration token passed to
 * /setupSystemConfig, clear an access token marked with a leading "!", and restart installed
 * printer services after printer changes. The background jobs catch and log their own exceptions,
 * so a failure shows only in the log.
 */
using CATClient.View;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using ReactiveUI;
using PrinoVan.Services.System;
using PrinoVan.IoCHelper;
using PrinoVan.Utils;
using CATClient.Services.System;
using Microsoft.Win32;
using PrinoVan.Model;
using PrinoVan.Enums;

namespace PrinoVan.Service.BackgroundTasks
{
    internal static partial class GeneralBackgroundTasks
    {
        public static void CheckAutostartExePath()
        {
            try
            {
                var startupExe = AutostartHelper.GetStartupValue();
                var actualExe = MiscUtils.GetLauncherPathOrNull();

                // The registry value is expected to be the launcher path wrapped in quotes. For
                // example, launcher C:\X\cat.exe must appear as "C:\X\cat.exe". A difference
                // rewrites the entry, while a missing value or path leaves it as it is.
                if (startupExe is not null && actualExe is not null && (@"""" + actualExe + @"""" != startupExe))
                {
                    Debug.WriteLine("Missmatch of exe for startup: \n" + startupExe + "\n" + @"""" + actualExe + @"""");
                    AutostartHelper.SetStartup();
                }
                else
                {
                    Debug.WriteLine("Autostart exe match with actual. Autostart: " + startupExe + " Actual: " + actualExe);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Exception for CheckAutostartExePath: " + ex.ToString());
            }

        }

        /// <summary>
        /// Returning true tells SetupSystemConfig that no configuration window is needed. That
        /// happens when the hub token matches the given token, when the stored configuration
        /// already holds the token, or when the hub token cannot be read.
        /// </summary>
        public static bool TryOverridingSystemConfigs(string[] commandline)
        {
            string hubDir;
            string deviceDescription;
            string token;

            var index = Array.IndexOf(commandline, "/setupSystemConfig");
            // Needs four values after the switch. For example, [exe, "/setupSystemConfig", a, b,
            // desc, tok] gives index 1 and length 6, which passes. Then desc is index+3, tok is
            // index+4, and the hub directory at index+5 is optional and null here.
            if (index == -1 || commandline.Length < index + 5)
            {
                // There is no given parameter
                return false;
            }

            deviceDescription = commandline[index + 3];
            token = commandline[index + 4];

            if (commandline.Length >= index + 6)
            {
                hubDir = commandline[index + 5];
            }
            else
            {
                hubDir = null;
            }

            var configTokenResult = MiscUtils.TryGetTokenFromPath(hubDir);
            if (configTokenResult.ErrorMessage != null)
            {
                Debug.WriteLine("TryOverridingSystemConfigs ErrorMessage != null");
                Debug.WriteLine("ErrorMessage: " + configTokenResult.ErrorMessage);
                return true;
            };
            var configToken = configTokenResult.Token;
            // Trimming the "!" characters lets a token marked with "!" still compare equal to the
            // plain token.
            configToken = configToken.Trim('!');


            SystemConfiguration config;
            // Unchanged token: the configuration is loaded and handed to the provider. Otherwise
            // the configuration file is accepted only if its own AccessToken equals the given
            // token.
            if (configToken == token)
            {
                Debug.WriteLine("Token did not change.");
                try
                {

                    // Load and save config to upgrade version path for the config
                    config = SystemConfiguration.LoadFromFile(SystemConfiguration.FilePath);
                    IoC.SystemConfigurationProvider.Change(config);
                    Debug.WriteLine("Resaved config");
                    return true;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.ToString());
                    return false;
                }
            }
            try
            {
                Debug.WriteLine("Trying to use new config");
                config = SystemConfiguration.LoadFromFile(SystemConfiguration.FilePath);

                if (config.AccessToken != token)
                {
                    return false;
                }
                else
                {
                    Debug.WriteLine("Able to load from new Config");

                    IoC.SystemConfigurationProvider.Change(config);
                    return true;
                }

            }
            catch (Exception ex)
            {
                Debug.WriteLine("Was not able to read new System Config");
                Debug.WriteLine("Exception: " + ex.ToString());

            }

            return false;
        }
        /// <summary>
        /// Removing ClientApikey if value token value strats with "!" and tagname is Config
        /// </summary>
        public static void RemoveConfigTokenIfInvalid()
        {
            try
            {
                var accessToken = IoC.SystemConfigurationProvider.Instance.AccessToken;
                // The inner try lets the configuration's token be cleared and saved even when
                // updating the hub directory fails.
                if (accessToken != null && accessToken.StartsWith("!"))
                {
                    Debug.WriteLine("Access Token starts with \"!\". Deleting config token from hub dir");
                    try
                    {
                        MiscUtils.UpdateTokenFromPath(SystemConfiguration.HubDir, null, delimitBy: "!");
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.ToString());
                    }
                    Debug.WriteLine("Deleted system config token property");
                    IoC.SystemConfigurationProvider.Instance.AccessToken = null;
                    IoC.SystemConfigurationProvider.Instance.SaveToFile();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }

        }
        /// <summary>
        /// Restarts the spool listener service and then the TCP printer service, each only if
        /// installed. Both restarts share one try, so a failure in the first skips the second.
        /// </summary>
        public static async Task HandlePrinterChanges()
        {
            Debug.WriteLine("/handlePrinterChanges started");

            try
            {
                if (SpoolListenerService.SpoolListenerServiceHelper.IsServiceInstalled)
                {
                    await SpoolListenerService.SpoolListenerServiceHelper.RestartServiceAsync(App.LastCommandlineArgs, false);
                    Debug.WriteLine("Restarted Spool Listener Service");
                }
                else
                {
                    Debug.WriteLine("PrinterChangeHandler couldn't start SpoolListenerService as it wasn't installed");
                }

                if (TcpPrinterService.TcpPrinterServiceHelper.IsServiceInstalled)
                {
                    await TcpPrinterService.TcpPrinterServiceHelper.RestartServiceAsync(App.LastCommandlineArgs, false);
                    Debug.WriteLine("Restarted Tcp Printer Service");
                }
                else
                {
                    Debug.WriteLine("PrinterChangeHandler couldn't start TcpPrinterService as it wasn't installed");
                }

            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }

            Debug.WriteLine("Finished Handling Printer Changes");
        }
        /// <summary>
        /// Delegates to OpenStartupWindowForNfcOrBrowser with logging around it. It runs for Main's
        /// /autostart mode, after the launcher has been closed.
        /// </summary>
        public static void BlockAdobeReaderAutoOpenPdf()
        {
            Debug.WriteLine("Trying to handle browser extension");

            OpenStartupWindowForNfcOrBrowser();
            Debug.WriteLine("Handled browser extension, restarted AutoOpen Pdf setting");
        }
    }
}
