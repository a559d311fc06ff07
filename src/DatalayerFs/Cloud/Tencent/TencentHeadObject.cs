/*
 * Checks a Tencent COS blob with a signed HEAD request, either to report whether it exists or to
 * return its length. Both public methods resolve the key against the client's base address and
 * hand a request factory to SendRequestWithRetries. A 404 maps to a not-found value and a 200 to a
 * found result. Other non-success codes throw through EnsureSuccessStatusCode, while other 2xx
 * codes fall through to the not-found value.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DatalayerFs.Cloud.Tencent
{
    internal static class TencentHeadObject
    {
        internal static async Task<bool>ExistsBlobAsync(
            string blobKey,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient)
        {
            Uri blobUri = new Uri(tencentClient.HttpClient.BaseAddress, blobKey);

            // The lambda builds a new signed request on each call, because an HttpRequestMessage
            // cannot be sent more than once.
            using (HttpResponseMessage response = await SendRequestWithRetries.SendAsync(
                (cancelToken) => SendHeadObjectRequestAsync(
                    blobUri,
                    signKey,
                    signKeyTime,
                    tencentClient,
                    cancelToken),
                CancellationToken.None))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return false;
                if (response.StatusCode == HttpStatusCode.OK)
                    return true;
                // For example, a 403 throws HttpRequestException here, while a 204 passes and
                // reaches the false below.
                response.EnsureSuccessStatusCode();
                return false;
            }
        }

        internal static async Task<long> GetBlobContentLengthAsync(
            string blobKey,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            CancellationToken cancellationToken)
        {
            Uri blobUri = new Uri(tencentClient.HttpClient.BaseAddress, blobKey);

            using (HttpResponseMessage response = await SendRequestWithRetries.SendAsync(
                (cancelToken) => SendHeadObjectRequestAsync(
                    blobUri,
                    signKey,
                    signKeyTime,
                    tencentClient,
                    cancelToken),
                cancellationToken))
            {
                // A missing blob yields -1 instead of an exception, so callers can tell absence
                // apart from a zero-length blob, which returns 0.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return -1;
                if (response.StatusCode == HttpStatusCode.OK)
                    return response.Content.Headers.ContentLength.Value;
                response.EnsureSuccessStatusCode();
                return -1;
            }
        }

        static async Task<HttpResponseMessage> SendHeadObjectRequestAsync(
            Uri requestUri,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            CancellationToken cancellationToken)
        {

            using (var httpRequestMessage = new HttpRequestMessage(
                HttpMethod.Head,
                requestUri))
            {
                // The request headers are still empty when signed, so the signature covers only
                // the client's default headers and the host. The content length of -1 keeps
                // content-length out of the signed set.
                httpRequestMessage.Headers.TryAddWithoutValidation(
                    "Authorization",
                    TencentSignature.GetAuthorization(
                        httpRequestMessage.Method,
                        requestUri,
                        httpRequestMessage.Headers,
                        tencentClient.HttpClient.DefaultRequestHeaders,
                        null,
                        -1,
                        tencentClient.SecretId,
                        signKey,
                        signKeyTime));

                return await tencentClient.HttpClient.SendAsync(
                    httpRequestMessage, cancellationToken);
            }
        }
    }
}
