/*
 * Request envelope serialized with Newtonsoft.Json. Method, params, id and the fixed version
 * string form the JSON body, while UrlParams is excluded from the body and left for the sender to
 * use elsewhere.
 */
using Newtonsoft.Json;
using System;

namespace PrinoVan.Service.DownloadServiceHelper.API.JsonRpc
{
    public class JsonRpcRequest
    {
        public const string DefaultJsonRpcVersion = "2.0";

        [JsonIgnore] public string UrlParams { get; }

        [JsonProperty("method")] public string Method { get; set; }

        [JsonProperty("params")] public object Params { get; set; }

        [JsonProperty("id")] public Guid Id { get; }

        [JsonProperty("jsonrpc")]
        public string JsonRpcVersion { get; } = DefaultJsonRpcVersion;

        public JsonRpcRequest(string urlParams, string method, object parameter)
        {
            // Each constructed request gets a new Guid id.
            Id = Guid.NewGuid();
            UrlParams = urlParams;
            Method = method;
            Params = parameter;
        }
    }
}
