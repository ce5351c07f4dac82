/*
 * Read-only model descriptor whose ToString adds the technical name only when it differs from
 * Name; for example, Name "Order", ModelName "shop.order" and Id 4 give "Order (shop.order) (4)",
 * and equal names give "Order (4)".
 */
using Newtonsoft.Json;

namespace PrinoVan.Service.DownloadServiceHelper.API.Models
{
    public class Model
    {
        public int Id { get; }

        public string Name { get; }

        public string ModelName { get; }

        public Model(int id, string name, string model)
        {
            Id = id;
            Name = name;
            ModelName = model;
        }

        public override string ToString() => Name == ModelName ? $"{Name} ({Id})" : $"{Name} ({ModelName}) ({Id})";
    }
}
