namespace PrinoVan.IoCHelper.Interfaces
{
    public interface IConfigurationProvider<TConfiguration>
    {
        TConfiguration Instance { get; set; }

        void Save();
    }
}
