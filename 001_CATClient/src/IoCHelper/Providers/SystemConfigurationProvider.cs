using PrinoVan.IoCHelper.Interfaces;
using PrinoVan.Service;

namespace PrinoVan.IoCHelper.Providers
{
    /// <summary>
    /// The system configuration (<see cref="SystemConfiguration.SETTINGS_FILENAME"/>) in the program data folder.
    /// </summary>
    public class SystemConfigurationProvider : IConfigurationProvider<SystemConfiguration>
    {
        public SystemConfiguration Instance
        {
            get => SystemConfiguration.Instance;
            set => SystemConfiguration.Instance = value;
        }

        public void Save() => SystemConfiguration.Save();
    }
}
