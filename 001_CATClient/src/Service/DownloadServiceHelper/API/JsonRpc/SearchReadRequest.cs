/*
 * Builds a JSON-RPC "call" request that has the server run search_read on one model, using
 * Connector's call URL parameters and nesting the domain filter, field list and limit under kwargs
 * next to an empty args array.
 */
using Newtonsoft.Json;
using System;

namespace PrinoVan.Service.DownloadServiceHelper.API.JsonRpc
{
    public class SearchReadRequest : JsonRpcRequest
    {
        /// <summary>
        /// This params overload sends limit 0.
        /// </summary>
        public SearchReadRequest(string model, object[] domain, params string[] fields) : base(Connector.CallMethodUrlParams, "call", CreateParameters(model, domain, fields, 0))
        {
        }

        public SearchReadRequest(string model, object[] domain, string[] fields, int limit) : base(Connector.CallMethodUrlParams, "call", CreateParameters(model, domain, fields, limit))
        {
        }

        /// <summary>
        /// For example, model "x" with fields ["name"] serializes as {model:"x",
        /// method:"search_read", args:[], kwargs:{domain, fields:["name"], limit}}.
        /// </summary>
        private static object CreateParameters(string model, object[] domain, string[] fields, int limit)
        {
            return new
            {
                model,
                method = "search_read",
                args = Array.Empty<object>(),
                kwargs = new
                {
                    domain,
                    fields,
                    limit
                }
            };
        }
    }
}
