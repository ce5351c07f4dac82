/*
 * Turns search_read rows into Record trees. Each JObject becomes a Record whose id, display name
 * and dates are read directly, and each property is then stored under its field name in a form
 * chosen by that field's RelationType. One2Many values trigger a further search_read on the
 * related model and are built recursively, so a nested row with its own One2Many fields issues
 * more requests.
 */
using System.Collections.Generic;
using System;
using System.Threading;
using System.Threading.Tasks;
using PrinoVan.IoCHelper;
using PrinoVan.Model;
using PrinoVan.Service.DownloadServiceHelper.API.JsonRpc;
using PrinoVan.Service.DownloadServiceHelper.API.Models;
using PrinoVan.Service.DownloadServiceHelper.RecordTypes;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace PrinoVan.Service.DownloadServiceHelper.API.RecordTypes
{
    public class Record
    {
        /// <summary>
        /// Set to -1 for container records; otherwise it holds the row id, which Add overwrites
        /// again when it meets an "id" property.
        /// </summary>
        public int Id { get; set; }

        public string DisplayName { get; }

        public DateTime CreateDate { get; }

        public DateTime WriteDate { get; }

        /// <summary>
        /// Keyed by field name, or in a container by relation id="n"; a repeated key makes Add
        /// throw.
        /// </summary>
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Container for related rows: Id -1 marks that it is not a server row, and DisplayName
        /// holds the related model name.
        /// </summary>
        public Record(string displayName)
        {
            Id = -1;
            DisplayName = displayName;
        }

        /// <summary>
        /// Expects an "id" key. Missing date keys leave the dates at DateTime.MinValue, and a
        /// missing display_name leaves DisplayName null.
        /// </summary>
        public Record(JObject jObject)
        {
            Id = jObject["id"].Value<int>();
            if (jObject.TryGetValue("display_name", out var token))
            {
                DisplayName = token.Value<string>();
            }

            if (jObject.TryGetValue("create_date", out token))
            {
                CreateDate = DateTime.SpecifyKind(token.Value<DateTime>(), DateTimeKind.Utc).ToLocalTime();
            }

            if (jObject.TryGetValue("write_date", out token))
            {
                WriteDate = DateTime.SpecifyKind(token.Value<DateTime>(), DateTimeKind.Utc).ToLocalTime();
            }
        }

        /// <summary>
        /// Awaits each row in turn, so the output order matches the array; every element must be a
        /// JObject or the cast throws.
        /// </summary>
        public static async Task<Record[]> Construct(JArray array, List<Field> fields, DownloadSetting downloadSetting, CancellationToken cancellationToken)
        {
            int count = array.Count;
            var result = new Record[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = await Construct((JObject)array[i], fields, downloadSetting, cancellationToken);
            }

            return result;
        }

        public static async Task<Record> Construct(JObject obj, List<Field> fields, DownloadSetting downloadSetting, CancellationToken cancellationToken)
        {
            var record = new Record(obj);
            foreach (var property in obj.Properties())
            {
                // Every property of obj needs a Field with the same name, because the lookup
                // result is used without a null check.
                var field = fields.FirstOrDefault(x => x.Name == property.Name);
                switch (field.RelationType)
                {
                    case RelationType.One2Many:
                        record.Add(field.Name, await ConstructInnerRecords(field, property, downloadSetting, cancellationToken));
                        break;
                    case RelationType.Many2One:
                        record.Add(field.Name, new Many2OneField(property.Value));
                        break;
                    case RelationType.Many2Many:
                        // Joins the text of the child tokens; for example, [3,7] becomes "3,7" and
                        // an empty array becomes "".
                        record.Add(field.Name, string.Join(",", property.Value));
                        break;
                    default:
                        // An "id" property that lands here is routed by Add to Id. A non-scalar
                        // value makes Value<string> throw.
                        record.Add(field.Name, property.Value.Value<string>());
                        break;
                }
            }

            return record;
        }

        /// <summary>
        /// Loads the related model's fields, then requests all of them for the listed ids with
        /// domain [["id","in",ids]], and wraps the resulting rows in one container Record.
        /// </summary>
        private static async Task<Record> ConstructInnerRecords(Field field, JProperty property, DownloadSetting downloadSetting, CancellationToken cancellationToken)
        {
            // HasValues is false for an empty array or a scalar, so no request is sent and the
            // property stores null, as it also does when the response is null.
            if (!property.Value.HasValues)
            {
                return null;
            }

            var propertyFields = await Connector.GetFields(downloadSetting, field.Relation, cancellationToken);
            var response = await IoC.AttachmentDownloaderClient.SendAndRemoveInvalidField<JArray>(() => new SearchReadRequest(field.Relation, new object[]
            {
                new object[]
                {
                    "id",
                    "in",
                    (JArray)property.Value
                }
            }, propertyFields.Select(x => x.Name).ToArray()), propertyFields, "\n- ", " ", downloadSetting.HttpsUrl, downloadSetting.Cookie, cancellationToken);
            if (response == null)
            {
                return null;
            }

            var subRecord = new Record(field.Relation);
            foreach (var innerRecord in await Construct(response.Result, propertyFields, downloadSetting, cancellationToken))
            {
                // For example, relation "shop.line" with inner id 12 gives the key shop.line
                // id="12".
                subRecord.Add($"{field.Relation} id=\"{innerRecord.Id}\"", innerRecord);
            }

            return subRecord;
        }

        /// <summary>
        /// The "id" key is parsed into Id, so its text must be an integer or int.Parse throws;
        /// every other key goes to Properties.
        /// </summary>
        public void Add(string key, object value)
        {
            if (key == "id")
            {
                Id = int.Parse(value.ToString());
            }
            else
            {
                Properties.Add(key, value);
            }
        }

        public override string ToString() => DisplayName;
    }
}
