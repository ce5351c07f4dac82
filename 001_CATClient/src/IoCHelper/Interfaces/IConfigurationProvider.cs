namespace PrinoVan.IoCHelper.Interfaces
{
    public interface IConfigurationProvider<TConfiguration>
    {
        TConfiguration Instance { get; set; }

        void Save();

        /// <summary>
        /// Replaces the current configuration with <paramref name="configuration"/> and saves it.
        /// </summary>
        void Change(TConfiguration configuration);
    }
}
