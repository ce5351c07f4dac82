using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace PrinoVan.IoCHelper.Interfaces
{
    public interface IHttpClient
    {
        /// <summary>
        /// Address that relative request URIs are resolved against.
        /// </summary>
        Uri BaseAddress { get; set; }

        Task<HttpResponseMessage> GetAsync(string requestUri);

        /// <summary>
        /// Disposes the underlying connection and starts a new one, e.g. before talking to another server.
        /// </summary>
        void DisposeAndCreateNew();
    }
}
