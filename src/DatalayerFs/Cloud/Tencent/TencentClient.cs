/*
 * Holds the credentials and the shared HttpClient used to talk to a Tencent COS bucket. Build
 * creates the HttpClient with a one-minute timeout and a base address for the bucket, and stores
 * the secret key as UTF-8 bytes for request signing. Dispose releases the HttpClient, which every
 * request helper in this namespace sends through.
 */
using System;
using System.Net.Http;
using System.Text;


namespace DatalayerFs.Cloud.Tencent
{
    internal class TencentClient : IDisposable
    {
        private TencentClient(
            string secretId,
            byte[] secretKey,
            HttpClient client)
        {
            SecretId = secretId;
            SecretKey = secretKey;
            HttpClient = client;
        }

        internal static TencentClient Build(
            string bucketName,
            string region,
            string secretId,
            string secretKey,
            string baseUri)
        {
            HttpClient httpClient = null;
            try
            {
                httpClient = new HttpClient();
                // The timeout applies to each SendAsync through this client, so each retry attempt
                // gets its own minute.
                httpClient.Timeout = TimeSpan.FromMinutes(1);
                // The base address ends in '/', so object keys resolve as relative paths under the
                // bucket host, or under the jet.conf cloudbaseuri when one is given.
                httpClient.BaseAddress = new Uri(string.IsNullOrEmpty(baseUri) ?
                    $"https://{bucketName}.cos.{region}.myqcloud.com/" : baseUri);

                // The secret key is encoded to UTF-8 once here, and callers pass these bytes
                // straight to TencentSignature.BuildSignKey.
                return new TencentClient(
                    secretId,
                    Encoding.UTF8.GetBytes(secretKey),
                    httpClient);
            }
            catch
            {
                // If building the Uri throws, for example on a malformed baseUri, the HttpClient
                // already created is disposed before the exception is rethrown.
                if(httpClient != null)
                    httpClient.Dispose();

                throw;
            }
        }

        public void Dispose()
        {
            HttpClient.Dispose();
        }

        internal readonly HttpClient HttpClient;
        internal readonly string SecretId;
        internal readonly byte[] SecretKey;
    }
}
