/*
 * Uploads cached blob segment files to a Google bucket with hand-built multipart HTTP requests
 * instead of the client library. TryUpload starts one UploadBlobHttpAsync per request, waits for
 * all and splits them by result. Each upload takes a throttle slot and reads compression and
 * is-last from the file header. It then lets RunRequestWithRetries call UploadDataAsync, which
 * reads the post-header bytes into a pooled buffer, computes their CRC32C, and posts a JSON
 * metadata part plus the data part. Throttle waits and uploads over 100 ms are logged.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Text;

using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Codice.Utils;
using Codice.Utils.Buffers;
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json;

namespace DatalayerFs.Cloud.Google
{
    internal class UploadToGoogleHttp : UploadWriteCacheToCloud.IUploadToCloud
    {
        public UploadToGoogleHttp(
            HttpClient httpClient,
            string serverId,
            string bucketName,
            Throttle throttle,
            GoogleCredential credentials)
        {
            mHttpClient = httpClient;
            mServerId = serverId;
            // The format gives a relative URI ending in "name=", so requests resolve against the
            // HttpClient's base address and each blob's escaped key is appended.
            mDataBaseUri = string.Format(DATA_BASE_URI_TEMPLATE, bucketName);
            mThrottle = throttle;
            mCredentials = credentials;
        }

        UploadWriteCacheToCloud.UploadResult UploadWriteCacheToCloud.IUploadToCloud.
            TryUpload(List<UploadWriteCacheToCloud.UploadRequest> requests)
        {
            Task<bool>[] tasks = new Task<bool>[requests.Count];
            for (int i = 0; i < requests.Count; ++i)
            {
                tasks[i] = UploadBlobHttpAsync(
                    mHttpClient, requests[i], mServerId, mDataBaseUri, mThrottle, mCredentials);
            }

            // Blocks until every upload ends; failures inside each upload's try block come back as
            // false rather than as exceptions.
            Task.WaitAll(tasks);

            var failedRequests = new List<UploadWriteCacheToCloud.UploadRequest>();
            var succeedRequests = new List<UploadWriteCacheToCloud.UploadRequest>(requests.Count);
            for (int i = 0; i < requests.Count; ++i)
            {
                if (tasks[i].Result)
                {
                    succeedRequests.Add(requests[i]);
                    continue;
                }

                failedRequests.Add(requests[i]);
            }

            return new UploadWriteCacheToCloud.UploadResult(succeedRequests, failedRequests);
        }

        static async Task<bool> UploadBlobHttpAsync(
            HttpClient httpClient,
            UploadWriteCacheToCloud.UploadRequest uploadRequest,
            string serverId,
            string dataBaseUri,
            Throttle throttle,
            GoogleCredential credentials)
        {
            // First measures the throttle wait; ini is reset before the upload so the second
            // timing covers all retry attempts.
            int ini = Environment.TickCount;

            string blobKey = string.Empty;
            await throttle.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                int elapsed = Environment.TickCount - ini;
                if (elapsed > 100)
                    mLog.InfoFormat("Throttle (upload) passed in {0} ms ({1}).", elapsed, blobKey);

                blobKey = GoogleBlobKey.GetFullKey(
                    serverId,
                    uploadRequest.OrgId,
                    uploadRequest.RepId,
                    uploadRequest.RevId,
                    uploadRequest.Segment);
                // EscapeDataString also escapes '/', so a key like "org_12/rep_X/blobs/7_3" is
                // sent as one name value with %2F separators.
                string objectKey = Uri.EscapeDataString(blobKey);

                using FileStream fileStream = new(
                    uploadRequest.CachedFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

                PlasticBinaryReader reader = new(fileStream);

                // Same header layout as UploadToGoogle: Int16 compression at 10, is-last byte at
                // 20, data from offset 25.
                fileStream.Position = 10;
                short compression = reader.ReadInt16();

                fileStream.Seek(8, SeekOrigin.Current);
                bool bIsLast = reader.ReadBoolean();

                fileStream.Seek(4, SeekOrigin.Current);

                // Kept so that every retry attempt seeks back to the data start, wherever an
                // earlier attempt left the stream.
                long dataIndex = fileStream.Position;

                ini = Environment.TickCount;

                // Each attempt re-reads the data and builds a new request. 401, 429 and 5xx
                // answers are retried; other failures throw and end in the catch below.
                await RunRequestWithRetries.RunAsync(
                   async () =>
                   {
                       HttpStatusCode httpCode = await UploadDataAsync(
                            httpClient,
                            dataBaseUri + objectKey,
                            credentials,
                            fileStream,
                            dataIndex,
                            compression,
                            bIsLast).ConfigureAwait(false);

                       return httpCode;
                   },
                   "upload blob '" + blobKey + "'"
                   ).ConfigureAwait(false);

                elapsed = Environment.TickCount - ini;
                if (elapsed > 100)
                    mLog.InfoFormat("Blob uploaded in {0} ms ({1}).", elapsed, blobKey);
                return true;
            }
            catch (Exception e)
            {
                // As in UploadToGoogle, a vanished cached file is reported as a success; here it
                // is logged at info level.
                if (!File.Exists(uploadRequest.CachedFilePath))
                {
                    mLog.InfoFormat("Cached file '{0}' cannot be upload because it no longer exists.",
                        uploadRequest.CachedFilePath);
                    return true;
                }

                mLog.ErrorFormat(
                    "Unable to upload '{0}' to '{1}': {2}"
                    , uploadRequest.CachedFilePath
                    , blobKey
                    , e.Message);
                return false;
            }
            finally
            {
                throttle.Release();
            }
        }

        static async Task<HttpStatusCode> UploadDataAsync(
            HttpClient httpClient,
            string uri,
            GoogleCredential credentials,
            Stream fileStream,
            long dataIndex,
            short compression,
            bool bIsLast)
        {
            // The whole rest of the file; for example, a 1025-byte file gives 1025 - 25 = 1000
            // bytes.
            int dataSize = (int)(fileStream.Length - dataIndex);

            // Every later use of the buffer is bounded by dataSize rather than buffer.Length.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(dataSize);
            try
            {
                fileStream.Seek(dataIndex, SeekOrigin.Begin);

                fileStream.Read(buffer, 0, dataSize);
                Crc32CAlgorithm crcAlgo = new();
                // The data's CRC32C, base64-encoded, goes into the metadata as "crc32c" so the
                // storage service can check the received bytes against it.
                string crc32C = Convert.ToBase64String(crcAlgo.ComputeHash(buffer, 0, dataSize));
                // Doubled braces in the template are literal braces for string.Format, giving
                // {"metadata":{"compression":"…","islast":"…"}, "crc32c": "…"}.
                string metaDataJson = string.Format(
                    METADATA_JSON_TEMPLATE,
                    BlobMetadata.GetMetadataValueFromCompression(compression),
                    BlobMetadata.GetMetadataValueFromIsLast(bIsLast),
                    crc32C);

                using StringContent metaDataContent = new(
                    metaDataJson,
                    Encoding.UTF8,
                    "application/json");

                using ByteArrayContent dataContent = new(buffer, 0, dataSize);
                dataContent.Headers.Add("Content-Type", "application/octet-stream");

                using MultipartContent multipart = new("related", BOUNDRY_STRING);
                // The metadata part is added before the data part in this multipart/related body,
                // and "part" is the boundary.
                multipart.Add(metaDataContent);
                multipart.Add(dataContent);

                using HttpRequestMessage request = new(HttpMethod.Post, uri);
                request.Content = multipart;

                // Runs on every attempt, since each attempt builds a new request message.
                await GoogleAuthorization.SetForHttpRequestAsync(
                    request,
                    credentials).ConfigureAwait(false);

                using HttpResponseMessage httpResponse =
                    await httpClient.SendAsync(request).ConfigureAwait(false);
                // Only the status code is returned; RunRequestWithRetries decides from it whether
                // the attempt succeeded or should be retried.
                return httpResponse.StatusCode;
            }
            finally
            {
                // The using declarations in the try are disposed before this finally runs, so the
                // buffer returns to the pool only after the request and its contents are disposed.
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        readonly HttpClient mHttpClient;
        readonly string mServerId;
        readonly string mDataBaseUri;
        readonly Throttle mThrottle;
        readonly GoogleCredential mCredentials;

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("datalayerfs");

        const string DATA_BASE_URI_TEMPLATE =
            "upload/storage/v1/b/{0}/o?uploadType=multipart&name=";
        const string BOUNDRY_STRING = "part";
        const string METADATA_JSON_TEMPLATE =
            "{{\"metadata\":{{\"compression\":\"{0}\",\"islast\":\"{1}\"}}, \"crc32c\": \"{2}\"}}";
    }
}
