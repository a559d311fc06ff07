/*
 * Answers existence questions against a Google Cloud Storage bucket through a shared
 * StorageClient. Revision and segment checks build each blob name from the repository's folder
 * prefix and start one throttled GetObjectAsync probe per item. They block until every probe
 * finishes and keep the inputs whose probe found an object. Organization and repository lookups
 * list folder-like prefixes one level at a time and keep only those GoogleBlobKey can parse. Each
 * helper waits on the shared throttle and releases it in finally.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Google;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

namespace DatalayerFs.Cloud.Google
{
    internal class ExistsOnGoogle : IExistOnCloud
    {
        private readonly string mServerId;
        private readonly string mBucketName;
        private readonly StorageClient mClient;
        private readonly Throttle mThrottle;
        private static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        public ExistsOnGoogle(string serverId, string bucketName, Throttle throttle, StorageClient client)
        {
            mServerId = serverId;
            mBucketName = bucketName;
            mClient = client;
            mThrottle = throttle;
        }

        // IExistOnCloud

        HashSet<long> IExistOnCloud.GetExistingRevisions(
            uint orgId, RepId repId, IList<long> revIds)
        {
            // The prefix is the same for every revision in the call, so it is built once.
            string repBlobsFolderPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(
                mServerId, orgId, repId);

            Task<bool>[] existAsyncTasks = new Task<bool>[revIds.Count];

            for (int i = 0; i < revIds.Count; i++)
            {
                // A revision counts as existing when its segment 0 blob exists; later segments are
                // not checked.
                existAsyncTasks[i] = ExistsOnGoogle.ExistsAsync(
                    revIds[i], 0, repBlobsFolderPrefix,
                    mBucketName, mThrottle, mClient);
            }

            // Blocks until every probe completes; a non-404 error from any probe surfaces as an
            // AggregateException.
            Task.WaitAll(existAsyncTasks);

            HashSet<long> existingRevs = new HashSet<long>();

            for (int i = 0; i < existAsyncTasks.Length; i++)
            {
                // Results line up with revIds by index, and duplicate ids collapse into one set
                // entry.
                if (!existAsyncTasks[i].Result)
                    continue;

                existingRevs.Add(revIds[i]);
            }

            return existingRevs;
        }

        HashSet<DataObjIdPlusSegment> IExistOnCloud.GetExistingSegments(
            uint orgId, RepId repId, IList<DataObjIdPlusSegment> fileDatas)
        {
            string repBlobsFolderPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(
                mServerId, orgId, repId);

            Task<bool>[] existAsyncTasks = new Task<bool>[fileDatas.Count];

            for (int i = 0; i < fileDatas.Count; i++)
            {
                DataObjIdPlusSegment fileData = fileDatas[i];

                existAsyncTasks[i] = ExistsOnGoogle.ExistsAsync(
                    fileData.ObjId, fileData.Segment,
                    repBlobsFolderPrefix, mBucketName, mThrottle, mClient);
            }

            Task.WaitAll(existAsyncTasks);

            HashSet<DataObjIdPlusSegment> existingSegments = new HashSet<DataObjIdPlusSegment>();

            for (int i = 0; i < existAsyncTasks.Length; i++)
            {
                if (!existAsyncTasks[i].Result)
                    continue;

                existingSegments.Add(fileDatas[i]);
            }

            return existingSegments;
        }

        List<uint> IExistOnCloud.GetExistingOrganizationIds()
        {
            // A null prefix lists from the bucket root, so the top-level folders are the
            // candidates. GetAwaiter().GetResult() blocks and rethrows the original exception
            // without wrapping it.
            List<string> orgsPrefixes = GetFolders(
                null, mBucketName, mThrottle, mClient).GetAwaiter().GetResult();

            List<uint> orgsIds = new List<uint>(orgsPrefixes.Count);

            foreach (var prefix in orgsPrefixes)
            {
                // Prefixes that do not parse as an organization folder are skipped without any
                // error.
                if (!GoogleBlobKey.TryParseOrganizationFolder(prefix.AsSpan(), out uint orgId))
                    continue;

                orgsIds.Add(orgId);
            }

            return orgsIds;
        }

        HashSet<RepId> IExistOnCloud.GetExistingRepositoriesIds(
            uint orgId)
        {
            // Lists the folders directly under the organization's prefix and parses each one as a
            // repository.
            List<string> repsFolderPrefixes = GetFolders(GoogleBlobKey.GetOrganizationPrefix(
                null, orgId), mBucketName, mThrottle, mClient).GetAwaiter().GetResult();

            HashSet<RepId> repIds = new HashSet<RepId>(repsFolderPrefixes.Count);

            foreach (var prefix in repsFolderPrefixes)
            {
                if (!GoogleBlobKey.TryParseRepositoryPrefix(prefix.AsSpan(), out RepId repId))
                    continue;

                repIds.Add(repId);
            }

            return repIds;
        }

        // Helpers

        static async Task<List<string>> GetFolders(
            string prefix, string bucketName, Throttle throttle, StorageClient client)
        {
            await throttle.WaitAsync(CancellationToken.None);

            try
            {
                // With "/" as delimiter, the listing returns common prefixes for one folder level
                // instead of objects. Fields limits the response to those prefixes plus the page
                // token needed to fetch further pages.
                ListObjectsOptions listObjectOptions = new()
                {
                    Fields = "prefixes,nextPageToken",
                    Delimiter = "/"
                };

                var listObjectsResponses = client.ListObjectsAsync(bucketName, prefix, listObjectOptions)
                    .AsRawResponses();

                List<string> result = new();

                // Each iteration is one raw page, and reading stops at the first page that has no
                // prefixes.
                await foreach (Objects objectsResponse in listObjectsResponses)
                {
                    if (objectsResponse == null || objectsResponse.Prefixes == null)
                        break;

                    result.AddRange(objectsResponse.Prefixes);
                }

                return result;
            }
            finally
            {
                throttle.Release();
            }
        }

        private static async Task<bool> ExistsAsync(
            long revId,
            ulong segment,
            string blobsPrefix,
            string bucketName,
            Throttle throttle,
            StorageClient client)
        {
            await throttle.WaitAsync(CancellationToken.None);
            try
            {
                string blobName = blobsPrefix + GoogleBlobKey.GetBlobName(revId, segment);

                // The returned metadata is discarded; all that matters is whether the call throws.
                await client.GetObjectAsync(bucketName, blobName);

                return true;
            }
            catch (GoogleApiException ex)
            {
                // A 404 means the blob is absent; any other API error propagates to the caller.
                if (ex.Error.Code != 404)
                    throw;

                return false;
            }
            finally
            {
                throttle.Release();
            }
        }
    }
}
