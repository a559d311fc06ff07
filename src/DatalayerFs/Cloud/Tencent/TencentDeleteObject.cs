/*
 * Deletes a single object from a Tencent COS bucket with a signed HTTP DELETE on the base address
 * plus the object key. DeleteAsync sends through SendRequestWithRetries, whose delegate builds and
 * signs a fresh request for each attempt. It throws from EnsureSuccessStatusCode if the final
 * status is not a success.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace DatalayerFs.Cloud.Tencent
{
    internal static class TencentDeleteObject
    {
        internal static async Task DeleteAsync(
            string objectKey,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            System.Threading.CancellationToken cancellationToken)
        {
            Uri blobUri = new Uri(tencentClient.HttpClient.BaseAddress, objectKey);

            using (HttpResponseMessage response =
                   await SendRequestWithRetries.SendAsync(
                       cancelToken => SendDeleteObjectRequestAsync(
                           blobUri, signKey, signKeyTime, tencentClient, cancelToken),
                       cancellationToken))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        private static async Task<HttpResponseMessage> SendDeleteObjectRequestAsync(
            Uri requestUri,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            System.Threading.CancellationToken cancellationToken)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, requestUri))
            {
                // There is no body and no query, so the signer gets null query fields and -1 as
                // the content length.
                request.Headers.TryAddWithoutValidation(AUTHORIZATION_HEADER,
                    TencentSignature.GetAuthorization(
                        request.Method,
                        requestUri,
                        request.Headers,
                        tencentClient.HttpClient.DefaultRequestHeaders,
                        null,
                        -1,
                        tencentClient.SecretId,
                        signKey,
                        signKeyTime));

                // The request is disposed on return. The response stays with DeleteAsync, which
                // disposes it after checking the status.
                HttpResponseMessage response = await tencentClient.HttpClient.SendAsync(
                    request, cancellationToken);
                return response;
            }
        }

        const string AUTHORIZATION_HEADER = "Authorization";
    }
}
