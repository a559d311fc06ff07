/*
 * Fetches a signing key set as raw text, either with an HTTP GET to a URL or by reading a local
 * file, and logs failures under the "OIDC" logger. FromInternet logs every error and then rethrows
 * it. TryGetFromDisk reports failure through its return value and never throws.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Server.Oidc
{
    internal static class GetIssuerSigningKeys
    {
        internal static string FromInternet(string keysUrl, System.Net.Http.HttpClient httpClient)
        {
            try
            {
                System.Net.Http.HttpRequestMessage request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, keysUrl);
                // The request is sent synchronously and the body is read by blocking on the async
                // read, so the calling thread waits for the whole download.
                System.Net.Http.HttpResponseMessage response = httpClient.Send(request);
                // A non-success status throws HttpRequestException, which the first catch logs
                // with its status code before rethrowing.
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                mLog.ErrorFormat("Error getting the signing keys (HttpStatusCode:{0}). Error:{1}", ex.StatusCode, ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error getting the signing keys. Error:{0}{1}{2}", ex.Message, Environment.NewLine, ex.StackTrace);
                throw;
            }
        }

        internal static bool TryGetFromDisk(string keySetFilePath, out string signingKeys)
        {
            signingKeys = null;

            // A missing file returns false without logging; only read errors are logged.
            if (!File.Exists(keySetFilePath))
                return false;

            try
            {
                using (FileStream fs = new FileStream(keySetFilePath, FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        signingKeys = sr.ReadToEnd();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error reading the signing keys from disk '{0}'. Error:{1}{2}{3}",
                    keySetFilePath, ex.Message, Environment.NewLine, ex.StackTrace);
                // signingKeys is still null here, because ReadToEnd never completed.
                return false;
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("OIDC");
    }
}
