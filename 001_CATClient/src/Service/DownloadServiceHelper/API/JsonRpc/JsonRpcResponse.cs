/*
 * Typed JSON-RPC reply that holds either a result or a JsonRpcException, plus an optional cookie.
 * The internal constructor fills in the default version and a new Guid id. The public one takes
 * version and id as given and leaves Cookie null.
 */
using Newtonsoft.Json;
using System;
using System.CodeDom;
using System.Net;

namespace PrinoVan.Service.DownloadServiceHelper.API.JsonRpc
{
    public class JsonRpcResponse<T>
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string JsonRpc { get; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public T Result { get; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public JsonRpcException Error { get; }

        public bool IsError => Error != null;

        public Guid Id { get; }

        public Cookie Cookie { get; set; }

        internal JsonRpcResponse(T result, JsonRpcException error, Cookie cookie)
        {
            JsonRpc = JsonRpcRequest.DefaultJsonRpcVersion;
            Result = result;
            Error = error;
            Id = Guid.NewGuid();
            Cookie = cookie;
        }

        public JsonRpcResponse(string jsonRpc, T result, JsonRpcException error, Guid id)
        {
            JsonRpc = jsonRpc;
            Result = result;
            Error = error;
            Id = id;
            Cookie = null;
        }

        /// <summary>
        /// The conversion yields Result alone and drops Error and Cookie, so when IsError is true
        /// the caller gets whatever result was passed in; converting a null response throws.
        /// </summary>
        public static implicit operator T(JsonRpcResponse<T> response) => response.Result;
    }
}
