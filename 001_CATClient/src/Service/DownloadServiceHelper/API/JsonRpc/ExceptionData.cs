/*
 * Immutable holder for the structured details of a JSON-RPC error reply, with Newtonsoft.Json
 * names such as exception_type on each property. Every value is set once in the constructor and
 * exposed read-only. Context and Url are typed as object, so their content is kept in whatever
 * form it is handed over.
 */
using Newtonsoft.Json;

namespace PrinoVan.Service.DownloadServiceHelper.API.JsonRpc
{
    public class ExceptionData
    {
        [JsonProperty("name")]
        public string Name { get; }

        [JsonProperty("debug")]
        public string Debug { get; }

        [JsonProperty("message")]
        public string Message { get; }

        [JsonProperty("arguments")]
        public string[] Arguments { get; }

        [JsonProperty("exception_type")]
        public string ExceptionType { get; }

        [JsonProperty("context")]
        public object Context { get; }

        [JsonProperty("url")]
        public object Url { get; }

        public ExceptionData(string name, string debug, string message, string[] arguments, string exceptionType, object context, object url)
        {
            Name = name;
            Debug = debug;
            Message = message;
            Arguments = arguments;
            ExceptionType = exceptionType;
            Context = context;
            Url = url;
        }
    }
}
