/*
 * Checks which revisions or segments of a repository exist in Tencent COS by sending one throttled
 * HEAD probe per item in parallel. Both lookup methods build the repository blobs prefix and a
 * signing key shared by the batch. They start an ExistsAsync task per item, block until all
 * complete and collect the items whose probe returned true into a HashSet. Organization and
 * repository enumeration throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server;
using Codice.CM.Common;
using Codice.CM.Data;

namespace DatalayerFs.Cloud.Tencent
{
    internal class ExistsOnTencent : IExistOnCloud
    {
        internal ExistsOnTencent(
            string serverId,
            Throttle throttle,
            TencentClient tencentClient)
        {
            mServerId = serverId;
            mClient = tencentClient;
            mThrottle = throttle;
        }

        /// <summary>
        /// A revision counts as existing when its segment 0 blob exists; later segments are not
        /// probed. Duplicate ids collapse in the returned set. A failing probe makes Task.WaitAll
        /// throw an AggregateException instead of returning a partial set.
        /// </summary>
        HashSet<long> IExistOnCloud.GetExistingRevisions(
            uint orgId,
            RepId repId,
            IList<long> revIds)
        {
            string repBlobsPrefix = TencentBlobKey.GetRepBlobsFolderPrefix(
                mServerId,
                orgId,
                repId);

            string signKeyTime = TencentSignature.BuildSignKeyTime(FIVE_MINUTES_IN_SECONDS);
            byte[] signKey = TencentSignature.BuildSignKey(mClient.SecretKey, signKeyTime);

            Task<bool>[] existsTasks = new Task<bool>[revIds.Count];
            for (int i = 0; i < revIds.Count; ++i)
            {
                existsTasks[i] = ExistsAsync(
                    revIds[i],
                    0,
                    repBlobsPrefix,
                    signKey, signKeyTime, mClient, mThrottle);
            }

            // No cancellation token is taken, so this call blocks until every probe ends.
            Task.WaitAll(existsTasks);

            HashSet<long> existingRevsSet = new HashSet<long>();
            for (int i = 0; i < existsTasks.Length; i++)
            {
                bool exists = existsTasks[i].Result;
                if (!exists)
                    continue;

                // Results pair with inputs by index, because existsTasks[i] was started for
                // revIds[i].
                existingRevsSet.Add(revIds[i]);
            }

            return existingRevsSet;
        }

        /// <summary>
        /// This follows the same flow as GetExistingRevisions, but each probe uses the entry's own
        /// segment, and the set holds the DataObjIdPlusSegment values whose blob exists.
        /// </summary>
        HashSet<DataObjIdPlusSegment> IExistOnCloud.GetExistingSegments(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> fileDatas)
        {
            string repBlobsPrefix = TencentBlobKey.GetRepBlobsFolderPrefix(
                mServerId,
                orgId,
                repId);

            string signKeyTime = TencentSignature.BuildSignKeyTime(FIVE_MINUTES_IN_SECONDS);
            byte[] signKey = TencentSignature.BuildSignKey(mClient.SecretKey, signKeyTime);

            Task<bool>[] existsTasks = new Task<bool>[fileDatas.Count];
            for (int i = 0; i < fileDatas.Count; ++i)
            {
                DataObjIdPlusSegment fileData = fileDatas[i];

                existsTasks[i] = ExistsAsync(
                    fileData.ObjId,
                    fileData.Segment,
                    repBlobsPrefix,
                    signKey, signKeyTime, mClient, mThrottle);
            }

            Task.WaitAll(existsTasks);

            HashSet<DataObjIdPlusSegment> existingSegments = new HashSet<DataObjIdPlusSegment>();
            for (int i = 0; i < existsTasks.Length; i++)
            {
                bool exists = existsTasks[i].Result;
                if (!exists)
                    continue;

                existingSegments.Add(fileDatas[i]);
            }

            return existingSegments;
        }

        List<uint> IExistOnCloud.GetExistingOrganizationIds()
        {
            throw new NotSupportedException("Cleanup is not supported on Tencent");
        }

        HashSet<RepId> IExistOnCloud.GetExistingRepositoriesIds(uint orgId)
        {
            throw new NotSupportedException("Cleanup is not supported on Tencent");
        }

        /// <summary>
        /// The key is blobsPrefix plus GetBlobName, so 'org_101/rep_9/blobs/' with revision 175,
        /// segment 0 gives 'org_101/rep_9/blobs/175_0'. The wait comes before the try, so Release
        /// runs only after a slot was obtained.
        /// </summary>
        private static async Task<bool> ExistsAsync(
            long revId,
            ulong segment,
            string blobsPrefix,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            Throttle throttle)
        {
            // No cancellationToken is passed here, because a failed throttle is harmless (no data was actually downloaded)
            await throttle.WaitAsync(CancellationToken.None);
            try
            {
                string blobKey = blobsPrefix + TencentBlobKey.GetBlobName(revId, segment);

                bool exists = await TencentHeadObject.ExistsBlobAsync(
                    blobKey, signKey, signKeyTime, tencentClient);
                return exists;
            }
            finally
            {
                throttle.Release();
            }
        }

        readonly string mServerId;
        readonly TencentClient mClient;
        readonly Throttle mThrottle;

        const int FIVE_MINUTES_IN_SECONDS = 300;
    }
}
