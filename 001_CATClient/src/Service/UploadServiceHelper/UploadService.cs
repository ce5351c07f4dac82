using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PrinoVan.Utils;

namespace PrinoVan.Service.UploadServiceHelper
{
	public static class UploadService
	{
		public const string URL_POSTFIX_START = "start";
		public const string URL_POSTFIX_UPLOAD = "upload";
		public const string URL_PATTERN_UPLOAD = ".*/upload(\\?.*)?";
		public const string URL_PATTERN_DONE = ".*/done(\\?.*)?";
		public const string URL_PATTERN_CLOSE = ".*/close(\\?.*)?";

		/// <summary>
		/// Redirects are not followed, so 3xx responses reach the callers: CheckAuth counts them as
		/// success and UploadFile returns their Location. One shared client, 5-minute timeout.
		/// </summary>
		private static readonly HttpClient _httpClient = new HttpClient(
			new HttpClientHandler
			{
				AllowAutoRedirect = false,
				UseProxy = true,
			})
		{
			Timeout = new TimeSpan(0, 5, 0),
		};

		private static Dictionary<string, string> GetUriParams(string uri)
		{
			// Matches key=value pairs; a value may be empty and stops at '#', a key without '=' is
			// dropped. "?a=1&b=x%20y" gives {a: "1", b: "x y"}; a repeated key makes ToDictionary
			// throw.
			var matches = Regex.Matches(uri, @"[\?&](([^&=]+)=([^&=#]*))", RegexOptions.Compiled);
			return matches.Cast<Match>().ToDictionary(m => Uri.UnescapeDataString(m.Groups[2].Value), m => Uri.UnescapeDataString(m.Groups[3].Value));
		}

		/// <summary>
		/// The arguments fill {0} scheme and host, {1} token and {2} state in the OdooUrl format
		/// string.
		/// </summary>
		public static Uri GetOdooUri(string interfaceToken, string state = URL_POSTFIX_START)
		{
			return new Uri(
					string.Format(
						Properties.Settings.Default.OdooUrl,
						IoCHelper.IoC.SystemConfigurationProvider.Instance.ServerSchemeHost,
						interfaceToken,
						state
					)
				);
		}

		public static async Task<bool> CheckAuth(string interfaceToken)
		{
			// A blank token is rejected without a request.
			if (string.IsNullOrWhiteSpace(interfaceToken))
			{
				return false;
			}

			// Wait for SetupProxyTask first
			await App.SetupProxyTask;

			using var response = await _httpClient.GetAsync(GetOdooUri(interfaceToken, URL_POSTFIX_START));
			// Redirects count as authorized, 401 as not; any other status throws.
			switch (response.StatusCode)
			{
				// OK
				case System.Net.HttpStatusCode.OK:
				// https://www.w3schools.com/tags/ref_httpmethods.asp
				// In HTTP/1.0 a temporary redirect with the same method was described by the unspecified 302 Found response code,
				// but client implementations often erroneously performed a GET instead.[4]
				// In HTTP/1.1 the status code 302 Found is still defined as in HTTP/1.0,
				// but the controversial change from POST to GET is made explicit by the newly introduced response codes 303 See Other (change to GET allowed) and 307 Temporary Redirect (unchanged method).
				case System.Net.HttpStatusCode.MovedPermanently:
				case System.Net.HttpStatusCode.Found:
				case System.Net.HttpStatusCode.SeeOther:
				case System.Net.HttpStatusCode.TemporaryRedirect:
					return true;
				// Unauthorized
				case System.Net.HttpStatusCode.Unauthorized:
					return false;
				default:
					throw new Exception($@"Unexpected return code: {response.StatusCode}, URL: {response.RequestMessage.RequestUri}");
			}
		}

		public static async Task<Uri> UploadFile(string filePath, Uri uploadUri, Dictionary<string, object> data = null, string sourceUrl = null, string refererUrl = null)
		{
			// The query is resent as multipart fields and the URL is posted without it.
			var queryParams = GetUriParams(uploadUri.Query); // Get query params from the uri
			var uploadUriWithoutQuery = new Uri(uploadUri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped)); // Remove the query params from the uri

			using (var fileStreamContent = new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read)))
			using (var formData = new MultipartFormDataContent())
			{
				// Add query params to form data:
				foreach (var queryParam in queryParams)
				{
					var stringContent = new StringContent(queryParam.Value);
					formData.Add(stringContent, queryParam.Key);
				}

				// Additional regular post params
				if (sourceUrl != null)
				{
					var stringContent = new StringContent(sourceUrl);
					formData.Add(stringContent, "source_url");
				}
				if (refererUrl != null)
				{
					var stringContent = new StringContent(refererUrl);
					formData.Add(stringContent, "referer_url");
				}

				// Additional POST parameters from data parameter
				if (data != null)
				{
					foreach (var datum in data)
					{
						// ToString on each value, so a null value throws NullReferenceException.
						var stringContent = new StringContent(datum.Value.ToString());
						formData.Add(stringContent, datum.Key);
					}
				}

				// Add the actual file as the last form data part
				formData.Add(fileStreamContent, @"pdf_file_upload", Path.GetFileName(filePath));

				// Wait for SetupProxyTask first
				await App.SetupProxyTask;

				var defaultProxy = System.Net.WebRequest.DefaultWebProxy?.GetProxy(uploadUriWithoutQuery);
				System.Diagnostics.Debug.WriteLine($@"Default Proxy: {defaultProxy}");

				using var response = await _httpClient.PostAsync(uploadUriWithoutQuery, formData);
				if (new[] { System.Net.HttpStatusCode.SeeOther, System.Net.HttpStatusCode.MovedPermanently, System.Net.HttpStatusCode.Found }.Contains(response.StatusCode))
				{
					var location = response.Headers.Location;
					// A relative Location is resolved against the upload URL; a redirect without
					// Location returns null, as OK does.
					return location == null ? null : new Uri(uploadUriWithoutQuery, location);
				}

				if (response.StatusCode == System.Net.HttpStatusCode.OK)
				{
					return null;
				}

				// Body as string
				using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
				var errorString = await reader.ReadToEndAsync();
				// Turns an HTML error page into text: newlines dropped, <br> and </p> become line
				// breaks, tags removed, space runs collapsed. "<p>Bad <b>token</b></p>" becomes
				// "Bad token\n".
				errorString = Regex.Replace(errorString.Replace("\n", ""), @"(<br\s*/?>)|(</p>)", "\n", RegexOptions.IgnoreCase);
				errorString = Regex.Replace(errorString, @"<[^>]+>", "");
				errorString = Regex.Replace(errorString, @" +", " ");

				throw new Exception(errorString);
			}
		}
	}
}
