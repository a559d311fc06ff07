/*
 * Downloads one blob from Tencent COS into a local file that begins with a cache metadata header.
 * DownloadBlobToFileAsync sends a signed GET through SendRequestWithRetries. It reads the
 * compression and last-segment flags from x-cos-meta- response headers and the size from
 * Content-Length, writes the header with SegmentInCacheMetadataHeader, then streams the body into
 * the file. A 404 returns -1 without touching the file, and DownloadFromTencent treats that as no
 * data on the cloud.
 */
using System.Net.Http.Headers;
using System.Globalization;
using System.Net.Http;
using System;
using System.Threading.Tasks;

using System.Linq;

namespace DatalayerFs.Cloud.Tencent
{
    internal static class TencentGetObject
    {
        /// <summary>
        /// Example: 'compression' reads the header 'x-cos-meta-compression'.
        /// </summary>
        static string GetCustomMetadataValue(string customFieldKey, HttpHeaders headers)
        {
            return GetMetadataValue(BLOB_METADATA_FIELD_PREX + customFieldKey, headers);
        }

        static string GetMetadataValue(string medataKey, HttpHeaders headers)
        {
            // HttpHeaders.GetValues throws InvalidOperationException when the header is absent, so
            // a blob without the expected metadata fails the download instead of yielding null.
            // Only the first value is used.
            return headers.GetValues(medataKey).FirstOrDefault();
        }

        internal static async Task<int> DownloadBlobToFileAsync(
            long objId, ulong segment, string blobKey, string filePath,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            System.Threading.CancellationToken cancellationToken)
        {
            Uri blobUri = new Uri(tencentClient.HttpClient.BaseAddress, blobKey);

            using (HttpResponseMessage response =
                   await SendRequestWithRetries.SendAsync(
                       token => SendGetObjectRequestAsync(
                           blobUri, signKey, signKeyTime, tencentClient, token),
                       cancellationToken))
            {
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return -1;

                // Any other non-success status throws HttpRequestException here;
                // SendRequestWithRetries has already retried 503 responses.
                response.EnsureSuccessStatusCode();

                HttpHeaders headers = response.Content.Headers;
                // The custom metadata is read from the response headers, while Content-Length is
                // read from the content headers.
                short compression = BlobMetadata.GetCompressionFromMetadataValue(
                    GetCustomMetadataValue("compression", response.Headers));

                bool isLast = BlobMetadata.GetIsLastFromMetadataValue(
                    GetCustomMetadataValue("islast", response.Headers));

                // The returned size is Content-Length parsed as an int, not a count of the bytes
                // copied.
                int dataSize = int.Parse(
                    GetMetadataValue(CONTENT_LENGTH, headers),
                    CultureInfo.InvariantCulture);

                // FileMode.Create truncates any existing file at filePath. If the copy is
                // cancelled or fails, a partial file is left behind, and DownloadFromTencent then
                // deletes its temporary file.
                using (System.IO.FileStream fileStream =
                       new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    SegmentInCacheMetadataHeader.Write(objId, compression, segment, isLast, dataSize, fileStream);

                    // The blob can be empty (in that case, we've already written the revision header)
                    if (dataSize == 0)
                        return dataSize;

                    using (System.IO.Stream responseStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                    {
                        byte[] buffer = new byte[COPY_BLOCK_SIZE];
                        int bytesRead = 0;

                        // The body is copied in 4096-byte blocks. The outer using keeps the
                        // response alive until the stream is drained, because the request returned
                        // after the headers only.
                        while ((bytesRead = await responseStream.ReadAsync(
                            buffer, 0, buffer.Length, cancellationToken)) != 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                        }
                    }

                    return dataSize;
                }
            }
        }

        private static async Task<HttpResponseMessage> SendGetObjectRequestAsync(
            Uri requestUri,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            System.Threading.CancellationToken cancellationToken)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri))
            {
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

                // ResponseHeadersRead makes SendAsync return as soon as the headers arrive, so the
                // body is streamed into the file rather than buffered in memory.
                HttpResponseMessage response = await tencentClient.HttpClient.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                return response;
            }
        }

        const string BLOB_METADATA_FIELD_PREX = "x-cos-meta-";
        const string CONTENT_LENGTH = "Content-Length";
        const string AUTHORIZATION_HEADER = "Authorization";
        const int COPY_BLOCK_SIZE = 4096;
    }
}
