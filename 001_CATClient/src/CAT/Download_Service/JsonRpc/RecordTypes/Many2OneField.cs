/*
 * Turns a two-element JSON array, holding an integer id then a display name, into a typed value
 * that prints as its name.
 */
using Newtonsoft.Json.Linq;

namespace PrinoVan.Service.DownloadServiceHelper.RecordTypes
{
    public class Many2OneField
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }

        public Many2OneField(JArray array)
        {
            // Element order is fixed: index 0 is the id and index 1 the name, so a shorter array
            // throws here.
            Id = array[0].Value<int>();
            DisplayName = array[1].Value<string>();
        }

        public override string ToString() => DisplayName;
    }
}
