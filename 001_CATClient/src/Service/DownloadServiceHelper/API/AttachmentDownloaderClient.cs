/*
 * Sends JSON-RPC requests over one HttpClient whose handler keeps a single cookie container, and
 * fetches attachment content as a raw stream. Send resolves the request's UrlParams against a base
 * url, posts the serialized request, and on success reads the session_id cookie back out of the
 * shared container. SendAndRemoveInvalidField repeats Send, rebuilding the request each pass,
 * while the server answers with an "Invalid field" error naming a field that can be dropped from
 * the caller's list. Cookies set for one call stay in the container for later calls to the same
 * host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrinoVan.IoCHelper.Interfaces;
using PrinoVan.Service.DownloadServiceHelper.API.JsonRpc;
using PrinoVan.Service.DownloadServiceHelper.API.Models;
using Newtonsoft.Json;
using Field = PrinoVan.Service.DownloadServiceHelper.API.Models.Field;

namespace PrinoVan.Service.DownloadServiceHelper.API
{
    public class AttachmentDownloaderClient : IAttachmentDownloaderClient
    {
        private readonly HttpClient _client;
        /// <summary>
        /// Shared with the handler, so Send can write the caller's cookie into it before sending
        /// and read session_id back from it afterwards.
        /// </summary>
        private readonly CookieContainer _cookieContainer;

        public AttachmentDownloaderClient()
        {
            _cookieContainer = new CookieContainer();
            var clientHandler = new HttpClientHandler {CookieContainer = _cookieContainer};
            _client = new HttpClient(clientHandler);
            // Set as a default header, so every request through _client carries it, including the
            // GET in TryGetStream.
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json-rpc"));
        }

        public async Task<JsonRpcResponse<T>> Send<T>(JsonRpcRequest request, string url, Cookie cookie = null,
            CancellationToken cancellationToken = default, bool throwOnException = true)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var baseUri) ||
                !Uri.TryCreate(baseUri, request.UrlParams, out var requestUri)) return null;
                
            var json = JsonConvert.SerializeObject(request);
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json-rpc")
            };

            // Only the name and value are copied, scoped to the base URI.
            if (cookie != null) _cookieContainer.SetCookies(baseUri, $"{cookie.Name}={cookie.Value}");

            await App.SetupProxyTask;
            // The HTTP status is not checked; the body is parsed whatever the status code.
            using var httpResponse = await _client.SendAsync(requestMessage, cancellationToken);
            var responseString = await httpResponse.Content.ReadAsStringAsync();

            JsonRpcResponse<T> jsonResponse;

            try
            {
                jsonResponse = JsonConvert.DeserializeObject<JsonRpcResponse<T>>(responseString);
            }
            catch (JsonException e)
            {
                if (throwOnException) throw;
                // With throwOnException false, a parse failure becomes an error response with code
                // 0 and the parser's message, so the caller sees IsError instead of an exception.
                return new JsonRpcResponse<T>(default, new JsonRpcException(0, e.Message, null), null);
            }

            // The JSON-RPC error object is thrown as-is when throwOnException is true; otherwise
            // the response comes back with Error set and no cookie.
            if (jsonResponse.Error != null)
            {
                if (throwOnException) throw jsonResponse.Error;
            }
            else
            {
                var responseCookies = _cookieContainer.GetCookies(baseUri).Cast<Cookie>();
                // Null when the container holds no cookie named session_id for this host.
                jsonResponse.Cookie = responseCookies.FirstOrDefault(x => x.Name == "session_id");
            }

            return jsonResponse;
        }

        public async Task<(bool Successful, Stream Stream, HttpResponseMessage ResponseMessage
            )> TryGetStream(string url, string urlParams, long attachmentId,
                CancellationToken cancellationToken = default)
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, $"{url}/{urlParams}/{attachmentId}");

            var httpResponse = await _client.SendAsync(requestMessage, cancellationToken);

            // The caller owns the returned stream and response message and must dispose them; on
            // failure only the message is returned.
            return httpResponse.IsSuccessStatusCode
                ? (true, await httpResponse.Content.ReadAsStreamAsync(), httpResponse)
                : (false, null, httpResponse);
        }

        /// <summary>
        /// Returns the first non-error response, a null from Send as-is, or null once an error can
        /// no longer be resolved by dropping a field. createRequest runs on every pass so a request
        /// built from fields picks up each removal.
        /// </summary>
        public async Task<JsonRpcResponse<T>> SendAndRemoveInvalidField<T>(Func<JsonRpcRequest> createRequest,
            List<Field> fields, string fieldNameQuote1, string fieldNameQuote2, string url, Cookie cookie = null,
            CancellationToken cancellationToken = default)
        {
            JsonRpcResponse<T> response;

            do
            {
                var request = createRequest();
                response = await this.Send<T>(request, url, cookie, cancellationToken, false);
                if (response?.IsError != true) return response;
            } while (RemoveInvalidField(fields, response.Error.ExceptionData.Message, fieldNameQuote1,
                fieldNameQuote2));

            return null;
        }

        /// <summary>
        /// Extracts the field name between the two quote strings and removes it from fields.
        /// Example: "Invalid field 'foo' ..." with quotes "'": the opening quote is at 14, the name
        /// starts at 15, the closing quote is at 18, length 18-15-1+1 = 3, giving "foo".
        /// </summary>
        private static bool RemoveInvalidField(List<Field> fields, string errorMessage, string fieldNameQuote1,
            string fieldNameQuote2)
        {
            if (!errorMessage.StartsWith("Invalid field")) return false;

            var quote1Index = errorMessage.IndexOf(fieldNameQuote1);
            var fieldNameIndex = quote1Index + fieldNameQuote1.Length;
            var fieldNameEndIndex = errorMessage.IndexOf(fieldNameQuote2, fieldNameIndex + 1);

            if (quote1Index == -1)
            {
                // Falls back once to single quotes; the check on "'" keeps this from recursing
                // again.
                return fieldNameQuote1 != "'" && RemoveInvalidField(fields, errorMessage, "'", "'");
            }

            if (fieldNameEndIndex == -1) return false;

            var fieldName = errorMessage.Substring(fieldNameIndex, fieldNameEndIndex - fieldNameIndex - fieldNameQuote2.Length + 1);
            // Returns false when no field has that name, which ends the retry loop instead of
            // resending the same request forever.
            return fields.RemoveAll(x => x.Name == fieldName) > 0;
        }
    }
}
