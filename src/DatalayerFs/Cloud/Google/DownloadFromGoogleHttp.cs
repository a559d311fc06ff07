/*
 * Fetches a batch of blob segments from a Google Cloud Storage bucket into the local read cache
 * over plain HTTP. The constructor turns the bucket name into a base request path once. Download
 * starts one DownloadGoogleBlobHttp.DownloadAsync task per request, all sharing the same
 * HttpClient, throttle and credentials. It blocks until every task finishes, then folds their byte
 * counts into a single DownloadResult.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Google.Apis.Auth.OAuth2;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using static Codice.CM.PlasticCacheServer.Proxy;
using Codice.CM.Server;

namespace DatalayerFs.Cloud.Google
{
    internal sealed class DownloadFromGoogleHttp : IDownloadFromCloud
    {
        public DownloadFromGoogleHttp(
            HttpClient httpClient,
            string serverId,
            string bucketName,
            Throttle throttle,
            GoogleCredential credentials)
        {
            mHttpClient = httpClient;
            mServerId = serverId;
            // Built once so every download reuses the same prefix, e.g. bucket "data" becomes
            // "storage/v1/b/data/o/".
            mBucketBasePath = DownloadGoogleBlobHttp.GetBucketBasePath(bucketName);
            mThrottle = throttle;
            mCredentials = credentials;
        }

        DownloadResult IDownloadFromCloud.Download(
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            string readCacheRepoPath,
            ProxyLeastRecentlyUsed readCachelru,
            CancellationToken cancellationToken)
        {
            string repBlobsFolderPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(
                mServerId, orgId, repId);

            string orgFolder = OrganizationFolder.Get(orgId);

            // Slot i of this array belongs to request i, and the result loop below relies on that
            // pairing.
            Task<int>[] downloadTasks = new Task<int>[requests.Count];
            for (int i = 0; i < requests.Count; i++)
            {
                string blobKey = DownloadGoogleBlobHttp.GetBlobKey(orgId, requests[i], repBlobsFolderPrefix);

                downloadTasks[i] = DownloadGoogleBlobHttp.DownloadAsync(
                    mHttpClient, orgFolder, repId, requests[i], readCacheRepoPath,
                    blobKey, mBucketBasePath, readCachelru, mThrottle, mCredentials, cancellationToken);
            }

            // Blocks the calling thread; if any download throws, WaitAll throws an
            // AggregateException and no partial result is returned.
            Task.WaitAll(downloadTasks);

            DownloadResult result = new DownloadResult();
            for (int i = 0; i < requests.Count; i++)
            {
                int blobSize = downloadTasks[i].Result;

                // -1 is DownloadSegmentResult.Failed's size, which means the blob had no metadata;
                // e.g. sizes 100, -1 and 50 give Size 150 and one entry in
                // RequestsThatReturnedNoData.
                if (blobSize == -1)
                {
                    result.RequestsThatReturnedNoData.Add(requests[i]);
                    continue;
                }

                result.Size += blobSize;
            }

            return result;
        }

        readonly HttpClient mHttpClient;
        readonly string mServerId;
        readonly string mBucketBasePath;
        readonly Throttle mThrottle;
        readonly GoogleCredential mCredentials;
    }
}
