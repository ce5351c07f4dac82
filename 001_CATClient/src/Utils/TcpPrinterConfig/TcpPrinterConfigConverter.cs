/*
 * Read-only Json.NET converter for TcpPrinterConfigBase. It loads the object into a JObject, reads
 * its TcpPrinterProtocol property and picks the concrete config class. It then deserializes the
 * same JSON again, using TcpPrinterConfigContractResolver so that the concrete type does not come
 * back into this converter. Writing uses Json.NET's default handling because CanWrite is false.
 */
using PrinoVan.Enums;
using PrinoVan.Model.TcpPrinterConfig;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace PrinoVan.Utils {

    public class TcpPrinterConfigConverter : JsonConverter {

        private JsonSerializerSettings SerializerSettings { get; } = new JsonSerializerSettings {
            ContractResolver = new TcpPrinterConfigContractResolver()
        };

        public override bool CanRead {
            get { return true; }
        }

        public override bool CanWrite {
            get { return false; }
        }

        public override bool CanConvert(Type objectType) {
            // Only the exact base type matches, so requests for a concrete subtype are not routed
            // here.
            return objectType == typeof(TcpPrinterConfigBase);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            JObject jo = JObject.Load(reader);

            // A missing property or a name outside the enum makes this throw. For example, "Raw"
            // selects RawTcpPrinterConfig.
            TcpPrinterProtocol protocol = (TcpPrinterProtocol)Enum.Parse(typeof(TcpPrinterProtocol), jo[nameof(TcpPrinterConfigBase.TcpPrinterProtocol)].Value<string>());

            switch (protocol) {
                case TcpPrinterProtocol.Lpr:
                    return JsonConvert.DeserializeObject<LprTcpPrinterConfig>(jo.ToString(), SerializerSettings);
                case TcpPrinterProtocol.Raw:
                    return JsonConvert.DeserializeObject<RawTcpPrinterConfig>(jo.ToString(), SerializerSettings);
                // Other protocol values have no concrete class, so reading fails.
                default:
                    throw new InvalidOperationException();
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            throw new NotSupportedException();
        }
    }
}
