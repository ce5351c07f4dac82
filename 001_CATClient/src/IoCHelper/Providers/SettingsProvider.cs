using DynamicData;
using PrinoVan.IoCHelper.Interfaces;
using PrinoVan.Model;

namespace PrinoVan.IoCHelper.Providers
{
    /// <summary>
    /// The saved settings of one type (<see cref="Setting{TSelf}.Instances"/>).
    /// </summary>
    public class SettingsProvider<TSetting> : ISettingsProvider<TSetting> where TSetting : Setting<TSetting>
    {
        public SourceList<TSetting> Instances => Setting<TSetting>.Instances;
    }
}
