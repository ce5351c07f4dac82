/*
 * Describes one field of a server model: its name, its ttype text and the related model name.
 * RelationType is derived from the ttype once, in the constructor, rather than read from JSON.
 */
using Newtonsoft.Json;
using PrinoVan.Service.DownloadServiceHelper.API.RecordTypes;

namespace PrinoVan.Service.DownloadServiceHelper.API.Models
{
    public class Field
    {
        [JsonProperty("name")]
        public string Name { get; }

        [JsonProperty("ttype")]
        public string Type { get; }

        public RelationType RelationType { get; }

        [JsonProperty("relation")]
        public string Relation { get; }

        public Field(string name, string type, string relation)
        {
            Name = name;
            Type = type;
            RelationType = GetRelationType(type);
            Relation = relation;
        }

        /// <summary>
        /// The match is exact and case-sensitive: "many2one" gives Many2One, while "Many2One", any
        /// other type name or null falls through to Other.
        /// </summary>
        private static RelationType GetRelationType(string type)
        {
            switch (type)
            {
                case "one2many":
                    return RelationType.One2Many;

                case "many2one":
                    return RelationType.Many2One;

                case "many2many":
                    return RelationType.Many2Many;

                default:
                    return RelationType.Other;
            }
        }

        public override string ToString() => Name;
    }
}
