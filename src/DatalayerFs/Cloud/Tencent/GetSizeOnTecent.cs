/*
 * Reports how much space segments take in Tencent COS. Each segment counts its blob's
 * Content-Length from a HEAD request plus a computed metadata length. Both entry points go through
 * GetBlobsSize, which signs once for the batch, starts one throttled GetBlobSizeAsync task per
 * segment and blocks until all of them finish. The callers then either sum the results or return
 * them in input order.
 */
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server;
using Codice.CM.Common;
using Codice.CM.Data;

using System.Collections.Generic;
using System.Linq;

namespace DatalayerFs.Cloud.Tencent
{
    internal class GetSizeOnTecent : IGetSizeOnCloud
    {
        internal GetSizeOnTecent(
            string serverId,
            Throttle throttle,
            TencentClient tencentClient)
        {
            mServerId = serverId;
            mClient = tencentClient;
            mThrottle = throttle;
        }

        /// <summary>
        /// This method runs without cancellation. Any failing HEAD request surfaces as an
        /// AggregateException from Task.WaitAll rather than as a partial sum.
        /// </summary>
        public long GetTotalSizeForSegments(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> fileDatas)
        {
            Task<long>[] tasks = GetBlobsSize(orgId, repId, fileDatas, mServerId, mClient, mThrottle,
                CancellationToken.None);
            return tasks.Sum(t => t.Result);
        }

        List<long> IGetSizeOnCloud.GetSizeForSegments(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> segments,
            CancellationToken cancellationToken)
        {
            // The returned list keeps the order of segments, with one size per entry.
            Task<long>[] tasks = GetBlobsSize(orgId, repId, segments, mServerId, mClient, mThrottle,
                cancellationToken);
            return tasks.Select(t => t.Result).ToList();
        }

        private static Task<long>[] GetBlobsSize(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> fileDatas,
            string serverId,
            TencentClient tencentClient,
            Throttle throttle,
            CancellationToken cancellationToken)
        {
            string repBlobsFolder = TencentBlobKey.GetRepBlobsFolderPrefix(serverId, orgId, repId);
            string signKeyTime = TencentSignature.BuildSignKeyTime(FIVE_MINUTES_IN_SECONDS);
            byte[] signKey = TencentSignature.BuildSignKey(tencentClient.SecretKey, signKeyTime);

            Task<long>[] sizeTasks = new Task<long>[fileDatas.Count];
            for (int i = 0; i < fileDatas.Count; ++i)
            {
                DataObjIdPlusSegment dataReq = fileDatas[i];
                sizeTasks[i] = GetBlobSizeAsync(
                    dataReq.ObjId,
                    dataReq.Segment,
                    repBlobsFolder,
                    signKey, signKeyTime,
                    tencentClient,
                    throttle,
                    cancellationToken);
            }

            // Blocking here means every returned task is already complete, so callers read Result
            // without waiting.
            Task.WaitAll(sizeTasks);
            return sizeTasks;
        }

        private static async Task<long> GetBlobSizeAsync(
            long revId,
            ulong segment,
            string blobsPrefix,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            Throttle throttle,
            CancellationToken cancellationToken)
        {
            // Unlike the exists and download paths, this wait honours cancellation. Because the
            // wait sits before the try, a wait that throws never reaches the Release in finally.
            await throttle.WaitAsync(cancellationToken);
            try
            {
                string blobKey = blobsPrefix + TencentBlobKey.GetBlobName(revId, segment);

                long blobLength = await TencentHeadObject.GetBlobContentLengthAsync(
                    blobKey, signKey, signKeyTime, tencentClient, cancellationToken);

                // The size is the blob body plus CalculateBlobMetadataLength, which is computed
                // from revId, segment and the length of the key prefix.
                return blobLength + CalculateBlobMetadataLength.Calculate(
                    revId,
                    segment,
                    blobsPrefix.Length);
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
