/*
 * Migrates a batch of blob segments out of another server's Google bucket over HTTP. Keys are
 * built from the foreign server id, so the foreign bucket's folder layout is what gets read. One
 * DownloadGoogleBlobHttp.MigrateAsync task runs per request, and each gets the destination
 * uploader, the shared throttle and the credentials. When all tasks finish, the requests are split
 * by whether their task reported data.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Google.Apis.Auth.OAuth2;

namespace DatalayerFs.Cloud.Google
{
    internal sealed class MigrateFromForeignGoogleHttp : IMigrateFromForeignCloud, IDisposable
    {
        internal MigrateFromForeignGoogleHttp(
            HttpClient httpClient,
            string foreignServerId,
            string foreignBucketName,
            UploadWriteCacheToCloud uploadToDestination,
            Throttle throttle,
            GoogleCredential credentials)
        {
            mHttpClient = httpClient;
            mForeignServerId = foreignServerId;
            mUploadToDestination = uploadToDestination;
            mForeignBucketBasePath =
                DownloadGoogleBlobHttp.GetBucketBasePath(foreignBucketName);
            mThrottle = throttle;
            mCredentials = credentials;
        }

        /// <summary>
        /// Disposing this object also disposes the HttpClient given to the constructor, so callers
        /// must not use that client afterwards.
        /// </summary>
        public void Dispose()
        {
            mHttpClient.Dispose();
        }

        async Task<MigrateFromForeignCloudResult>
            IMigrateFromForeignCloud.MigrateAsync(
                uint orgId,
                RepId repId,
                List<DataObjIdPlusSegment> requests,
                string baseDownloadPath,
                CancellationToken cancellationToken)
        {
            string repBlobsPrefix =
                GoogleBlobKey.GetRepBlobsFolderPrefix(mForeignServerId, orgId, repId);

            // ToList starts every task before any of them is awaited; each task gets the same
            // throttle and credentials.
            List<Task<bool>> CopyTaskList =
                requests.Select((r) => DownloadGoogleBlobHttp.MigrateAsync(
                    mHttpClient,
                    orgId,
                    repId,
                    r,
                    baseDownloadPath,
                    DownloadGoogleBlobHttp.GetBlobKey(orgId, r, repBlobsPrefix),
                    mForeignBucketBasePath,
                    mUploadToDestination,
                    mThrottle,
                    mCredentials,
                    cancellationToken)).ToList();

            // Task.WhenAll keeps input order, so wasDataCopied[i] belongs to requests[i]. If any
            // task throws, the await rethrows and no result is built.
            bool[] wasDataCopied = await Task.WhenAll(CopyTaskList);

            MigrateFromForeignCloudResult result = new();
            for (int i = 0; i < wasDataCopied.Length; i++)
            {
                if (wasDataCopied[i])
                {
                    result.RequestsThatReturnedData.Add(requests[i]);
                    continue;
                }

                result.RequestsThatReturnedNoData.Add(requests[i]);
            }

            return result;
        }

        readonly HttpClient mHttpClient;
        readonly string mForeignServerId;
        readonly UploadWriteCacheToCloud mUploadToDestination;
        readonly Throttle mThrottle;
        readonly GoogleCredential mCredentials;
        readonly string mForeignBucketBasePath;

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("datalayerfs");
    }
}
