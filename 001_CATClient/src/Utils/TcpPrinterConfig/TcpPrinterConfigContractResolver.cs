/*
 * Contract resolver that hides any type-level converter on concrete TcpPrinterConfigBase subtypes,
 * so they deserialize with default member mapping.
 */
using PrinoVan.Model.TcpPrinterConfig;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;

namespace PrinoVan.Utils {

    public class TcpPrinterConfigContractResolver : DefaultContractResolver {
        protected override JsonConverter ResolveContractConverter(Type objectType) {
            // Abstract types keep their normal converter lookup.
            if (typeof(TcpPrinterConfigBase).IsAssignableFrom(objectType) && !objectType.IsAbstract)
                return null; // pretend the converter is not specified (thus avoiding a stack overflow)
            return base.ResolveContractConverter(objectType);
        }
    }
}
