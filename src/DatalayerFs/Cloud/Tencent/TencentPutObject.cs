/*
 * Uploads a stream as one blob to Tencent COS with a signed PUT. Revision uploads also attach
 * islast and compression metadata headers built by BlobMetadata, while backup uploads send
 * neither. Both paths go through SendRequestWithRetries and throw through EnsureSuccessStatusCode
 * on a non-success reply.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DatalayerFs.Cloud.Tencent
{
    internal static class TencentPutObject
    {
        internal static async Task UploadRevisionBlobAsync(
            string blobKey,
            bool bIsLast,
            short compression,
            Stream dataStream,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient)
        {
            Uri blobUri = new Uri(tencentClient.HttpClient.BaseAddress, blobKey);

            // Each call of the lambda builds a new request over the same dataStream, which
            // SendPutObjectRequestAsync rewinds first.
            using (HttpResponseMessage response = await SendRequestWithRetries.SendAsync(
                (cancelToken) => SendPutObjectRequestAsync(
                    blobUri,
                    bIsLast,
                    compression,
                    dataStream,
                    signKey,
                    signKeyTime,
                    tencentClient,
                    true),
                CancellationToken.None))
                response.EnsureSuccessStatusCode();
        }

        internal static async Task UploadBackupBlobAsync(
            string blobKey,
            Stream dataStream,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient)
        {
            Uri blobUri = new Uri(tencentClient.HttpClient.BaseAddress, blobKey);

            // Backup blobs pass false for bIsBlobRevision, so the false and 0 given here are never
            // read.
            using (HttpResponseMessage response = await SendRequestWithRetries.SendAsync(
                (cancelToken) => SendPutObjectRequestAsync(
                    blobUri,
                    false,
                    0,
                    dataStream,
                    signKey,
                    signKeyTime,
                    tencentClient,
                    false),
                CancellationToken.None))
                response.EnsureSuccessStatusCode();
        }

        static async Task<HttpResponseMessage> SendPutObjectRequestAsync(
            Uri requestUri,
            bool bIsLast,
            short compression,
            Stream dataStream,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            bool bIsBlobRevision)
        {
            // Rewinding lets a repeated attempt resend the whole stream after an earlier attempt
            // has read it, so dataStream must be seekable.
            dataStream.Position = 0;
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(
                HttpMethod.Put,
                requestUri);

            // StreamContent sends dataStream from its current position, which the line above sets
            // to 0.
            var content = new StreamContent(dataStream);

            content.Headers.Add(
                "Content-Type",
                "application/octet-stream");

            // The metadata headers are added before signing so that the signature covers them.
            if (bIsBlobRevision)
            {
                content.Headers.Add(
                    "x-cos-meta-islast",
                    BlobMetadata.GetMetadataValueFromIsLast(bIsLast));

                content.Headers.Add(
                    "x-cos-meta-compression",
                    BlobMetadata.GetMetadataValueFromCompression(compression));
            }

            httpRequestMessage.Content = content;

            // Signing comes after all content headers are set, because a header changed later
            // would no longer match the signature. Authorization itself is added last and is not
            // signed. The full stream length is signed as content-length.
            httpRequestMessage.Headers.TryAddWithoutValidation(
                "Authorization",
                TencentSignature.GetAuthorization(
                    httpRequestMessage.Method,
                    requestUri,
                    content.Headers,
                    tencentClient.HttpClient.DefaultRequestHeaders,
                    null,
                    dataStream.Length,
                    tencentClient.SecretId,
                    signKey,
                    signKeyTime));

            return await tencentClient.HttpClient.SendAsync(
                httpRequestMessage);
        }
    }
}
