using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PrinoVan.Utils {
    public class UrlUtils {
        public const string URL_HANDLER = "ilxclient";
        public const string NFC_URL_HANDLER = "ilxclient://e-paper-tag/";
        public const string BROWSER_URL_HANDLER = "ilxclient://browser-pdf/";

        public static void CreateUrlHandler() {
            // Per-user classes, so registration needs no administrator rights.
            using (RegistryKey currentUserClasses = Registry.CurrentUser.OpenSubKey("Software\\Classes", true)) {
                if (currentUserClasses == null) {
                    Debug.WriteLine($"Classes key of current user is null");
                    return;
                }
                using (RegistryKey urlHandlerKey = currentUserClasses.OpenOrCreateSubKey(URL_HANDLER))
                using (RegistryKey shellKey = urlHandlerKey.OpenOrCreateSubKey("shell"))
                using (RegistryKey openKey = shellKey.OpenOrCreateSubKey("open"))
                using (RegistryKey commandKey = openKey.OpenOrCreateSubKey("command")) {
                    // The empty "URL Protocol" value is what makes Windows treat the key as a URL
                    // scheme.
                    urlHandlerKey.SetValue("URL Protocol", "");
                    string appPath = MiscUtils.GetLauncherPathOrAppPath();
                    // %1 receives the full URL, quoted so paths and URLs with spaces stay one
                    // argument each.
                    commandKey.SetValue("", $"\"{appPath}\" \"%1\"");
                }
            }
        }

        public static Dictionary<string, string> GetUrlParameters(string url) {
            // Throws UriFormatException for a string that is not an absolute URI.
            Uri uri = new Uri(url);
            string queryString = uri.Query.Length > 0 ? uri.Query.Substring(1) : ""; // Skip first '?'
            string[] parameters = queryString.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

            Dictionary<string, string> returnValue = new Dictionary<string, string>();
            foreach (string parameter in parameters) {
                GetParameterNameAndValue(parameter, out string name, out string value);
                // Only values are unescaped. UnescapeDataString leaves '+' as is. A repeated name
                // keeps its last value. Example: "?image_url=a%2Fb&x" gives image_url="a/b" and
                // x="".
                string unescapedValue = Uri.UnescapeDataString(value);
                returnValue[name] = unescapedValue;
            }
            return returnValue;
        }

        private static void GetParameterNameAndValue(string parameterKeyAndValue, out string name, out string value) {
            // Splits at the first '=', so values may contain '='. A part without '=' yields an
            // empty value.
            int equalsIndex = parameterKeyAndValue.IndexOf('=');
            name = equalsIndex < 0 ? parameterKeyAndValue : parameterKeyAndValue.Substring(0, equalsIndex);
            value = equalsIndex < 0 ? "" : parameterKeyAndValue.Substring(equalsIndex + 1); // Skip '='
        }

        public static void GetNfcUrls(string completeUrl, out string imageUrl, out string resultUrl) {
            if (!completeUrl.StartsWith(NFC_URL_HANDLER)) throw new InvalidOperationException($"Url has a wrong format.\nCorrect format: {NFC_URL_HANDLER}\nUrl: {completeUrl}");
            Dictionary<string, string> parameters = GetUrlParameters(completeUrl);
            // Throws KeyNotFoundException if either parameter is missing.
            imageUrl = parameters["image_url"];
            resultUrl = parameters["result_url"];
        }

        public static bool IsSolbevanUrl(string arg) {
            // Matches the bare scheme without "://", case-insensitively, so any argument starting
            // with it qualifies.
            return arg.StartsWith(URL_HANDLER, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsNfcUrl(string arg) {
            return arg.StartsWith(NFC_URL_HANDLER, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsBrowserPdfUrl(string arg) {
            return arg.StartsWith(BROWSER_URL_HANDLER, StringComparison.OrdinalIgnoreCase);
        }
    }
}
