using DynamicData;
using PrinoVan.Model;

namespace PrinoVan.IoCHelper.Interfaces
{
    public interface ISettingsProvider<TSetting> where TSetting : Setting<TSetting>
    {
        SourceList<TSetting> Instances { get; }
    }
}
