using PrinoVan.IoCHelper.Interfaces;
using PrinoVan.Model;
using PrinoVan.Service;

namespace PrinoVan.IoCHelper
{
    /// <summary>
    /// Holds the services the program works through; each can be pointed elsewhere (e.g. by tests) after <see cref="InitializeServices"/>.
    /// </summary>
    public static class IoC
    {
        public static IConfigurationProvider<Configuration> ConfigurationProvider { get; set; }
        public static IConfigurationProvider<SystemConfiguration> SystemConfigurationProvider { get; set; }
        public static ISettingsProvider<DownloadSetting> DownloadSettingsProvider { get; set; }
        public static IFileProvider FileProvider { get; set; }
        public static IDirectoryProvider DirectoryProvider { get; set; }
        public static IHttpClient HttpClient { get; set; }
        public static IAttachmentDownloaderClient AttachmentDownloaderClient { get; set; }

        public static void InitializeServices()
        {
            ConfigurationProvider = new Providers.ConfigurationProvider();
            SystemConfigurationProvider = new Providers.SystemConfigurationProvider();
            DownloadSettingsProvider = new Providers.SettingsProvider<DownloadSetting>();
            FileProvider = new Providers.FileProvider();
            DirectoryProvider = new Providers.DirectoryProvider();
            HttpClient = new Providers.HttpClient();
            AttachmentDownloaderClient = new Service.DownloadServiceHelper.API.AttachmentDownloaderClient();
        }
    }
}
