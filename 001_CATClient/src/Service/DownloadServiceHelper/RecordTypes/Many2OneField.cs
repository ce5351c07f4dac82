/*
 * Wraps a many2one value. An array such as [7, "Acme"] gives Id 7 from its first element and
 * DisplayName "Acme" from its last, while a scalar such as 7 gives Id 7 and an empty name.
 */
using Newtonsoft.Json.Linq;
using System.Linq;

namespace PrinoVan.Service.DownloadServiceHelper.RecordTypes
{
    public class Many2OneField
    {
        public int? Id { get; }
        public string DisplayName { get; }

        public Many2OneField(JToken token)
        {
            if (token is JArray array)
            {
                Id = array.Select(v => v.Value<int>()).First();
                DisplayName = array.Select(v => v.Value<string>()).Last();
            }
            else
            {
                Id = token.Value<int>();
                DisplayName = "";
            }
        }
    }
}
