using PrinoVan.IoCHelper.Interfaces;
using PrinoVan.Service;

namespace PrinoVan.IoCHelper.Providers
{
    /// <summary>
    /// The service configuration (<see cref="Configuration.SETTINGS_FILENAME"/>) in the program data folder.
    /// </summary>
    public class ConfigurationProvider : IConfigurationProvider<Configuration>
    {
        public Configuration Instance
        {
            get => Configuration.Instance;
            set => Configuration.Instance = value;
        }

        public void Save() => Configuration.Save();
    }
}
