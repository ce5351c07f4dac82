using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PrinoVan.Service.DownloadServiceHelper.API.JsonRpc;
using Field = PrinoVan.Service.DownloadServiceHelper.API.Models.Field;

namespace PrinoVan.IoCHelper.Interfaces
{
    public interface IAttachmentDownloaderClient
    {
        Task<JsonRpcResponse<T>> Send<T>(JsonRpcRequest request, string url, Cookie cookie = null,
            CancellationToken cancellationToken = default, bool throwOnException = true);

        Task<(bool Successful, Stream Stream, HttpResponseMessage ResponseMessage)> TryGetStream(string url,
            string urlParams, long attachmentId, CancellationToken cancellationToken = default);

        Task<JsonRpcResponse<T>> SendAndRemoveInvalidField<T>(Func<JsonRpcRequest> createRequest,
            List<Field> fields, string fieldNameQuote1, string fieldNameQuote2, string url, Cookie cookie = null,
            CancellationToken cancellationToken = default);
    }
}
