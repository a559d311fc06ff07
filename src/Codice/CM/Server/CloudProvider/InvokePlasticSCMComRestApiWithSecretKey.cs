/*
 * Performs GET requests against the cloud REST API authenticated by a secret key. It resolves a
 * relative path against a base Uri, adds the cloud key header and a JSON Accept header, applies
 * the configured timeout, and returns the body as a string when the status is exactly 200. Other
 * statuses that GetResponse returns without throwing are reported as UnexpectedStatusCode with
 * code and description. Exceptions from GetResponse propagate to the caller.
 */
using System;
using System.IO;
using System.Net;

namespace Codice.CM.Server.CloudProvider
{
    internal static class InvokePlasticSCMComRestApiWithSecretKey
    {
        internal enum Result
        {
            Ok,
            UnexpectedStatusCode
        }

        internal static Result TryToInvoke(
            string relativePath,
            Uri baseUri,
            string token,
            out string requestResult,
            out int statusCode,
            out string statusDescription)
        {
            // Defaults are set first so every return path leaves all out values assigned.
            requestResult = string.Empty;
            statusCode = 0;
            statusDescription = string.Empty;

            WebRequest request = BuildRequest(relativePath, baseUri, token);

            using (WebResponse response = request.GetResponse())
            {
                HttpWebResponse httpResponse = (HttpWebResponse)response;
                // Only 200 counts as success; e.g. a 204 reply returns UnexpectedStatusCode with
                // statusCode 204.
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    statusCode = (int)httpResponse.StatusCode;
                    statusDescription = httpResponse.StatusDescription;
                    return Result.UnexpectedStatusCode;
                }

                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                    requestResult = sr.ReadToEnd();
                    return Result.Ok;
                }
            }
        }

        private static WebRequest BuildRequest(
            string relativePath,
            Uri baseUri,
            string token)
        {
            WebRequest result = WebRequest.Create(new Uri(baseUri, relativePath));
            result.Headers.Add(CloudSecurityInfo.CLOUD_KEY_HEADER_NAME, token);
            result.Headers.Add("Accept", "application/json");
            result.Method = "GET";
            // The configured value is in seconds and Timeout wants milliseconds; e.g. 30 becomes
            // 30000.
            result.Timeout = ServerConf.Get().GetPlasticScmComRequestTimeoutSeconds() * 1000;

            return result;
        }
    }
}
