/*
 * Fetches a renewed license for a token. The service URL template is taken from a config file, or
 * the built-in default is used. The token is substituted into the template, the response is
 * downloaded as text, and the body is base64-decoded into the license bytes.
 */
using System;
using System.Net;

using Newtonsoft.Json;

namespace Codice.CM.Server
{
    // Connects to the licensing service to renew license tokens.
    public class AutoRenewalClient : System.IDisposable
    {
        const string AUTO_RENEWAL_SERVICE_FILE = "autorenewalservice.conf";
        const string DEFAULT_AUTO_RENEWAL_SERVICE_URL =
            "https://www.licensing.example/download/API/LicenseFromToken/{0}";

        WebClient mWebClient;
        string mServiceUri;

        public AutoRenewalClient()
        {
            mWebClient = new WebClient();

            mServiceUri = GetEndpointBaseUri();
        }

        public void Dispose()
        {
            mWebClient.Dispose();
        }

        public byte[] GetAutorenewedLicense(string token)
        {
            mWebClient.Headers.Add("Accept: text/plain");

            string base64License = mWebClient.DownloadString(
                string.Format(mServiceUri, token));

            // Trim removes quote characters wrapping the body, as in a JSON string. For example,
            // "\"QUJD\"" becomes "QUJD" before it is decoded to bytes.
            return Convert.FromBase64String(base64License.Trim('"'));
        }

        string GetEndpointBaseUri()
        {
            string url = Codice.Utils.URLUtils.GetUrlFromConfigFile(
                AUTO_RENEWAL_SERVICE_FILE);

            // A missing or empty configured URL falls back to the default template. A configured
            // URL needs a {0} placeholder for the token.
            return string.IsNullOrEmpty(url) ?
                DEFAULT_AUTO_RENEWAL_SERVICE_URL : url;
        }
    }
}
