using System;
using System.Net.Http;
using System.Threading.Tasks;
using PrinoVan.IoCHelper.Interfaces;

namespace PrinoVan.IoCHelper.Providers
{
    /// <summary>
    /// Plain HTTP GETs through <see cref="System.Net.Http.HttpClient"/> (which uses the default proxy set up by the program).
    /// </summary>
    public class HttpClient : IHttpClient
    {
        private System.Net.Http.HttpClient _client = new System.Net.Http.HttpClient();

        public Uri BaseAddress { get; set; }

        public Task<HttpResponseMessage> GetAsync(string requestUri)
        {
            // "/path" counts as relative here, not as a file path
            if (!Uri.TryCreate(requestUri, UriKind.Absolute, out var uri) || uri.IsFile)
            {
                uri = new Uri(BaseAddress, requestUri);
            }

            return _client.GetAsync(uri);
        }

        public void DisposeAndCreateNew()
        {
            _client.Dispose();
            _client = new System.Net.Http.HttpClient();
        }
    }
}
