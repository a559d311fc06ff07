/*
 * Works out how many bytes each revision to be purged takes in cloud storage. FromRevisions splits
 * every revision into segments of 4,194,304 bytes (4 MiB) and collects revision and segment pairs
 * into batches of up to 5000. It sends each full batch, and then any remainder, to
 * CalculateSegmentsSize. That method makes one GetSizeForSegments call per batch and adds each
 * returned size to its revision's total in the shared dictionary. A revision of size zero yields
 * no segments and so gets no entry in the result.
 */
using Codice.CM.Common;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DatalayerFs.Cloud;
using DatalayerFs.Serializers;

namespace DatalayerFs.Purge
{
    internal class GetCloudStorageDataSize : CalculateRevisionsToPurge.IGetStorageDataSize
    {
        internal GetCloudStorageDataSize(IGetSizeOnCloud getSizeOnCloud)
        {
            mGetSizeOnCloud = getSizeOnCloud;
        }

        Dictionary<int, long> CalculateRevisionsToPurge.IGetStorageDataSize.FromRevisions(
            uint orgId, RepId repId, List<RevisionRow> revisionsToPurge, CancellationToken cancellationToken)
        {
            var remoteSegmentsPerPacket = new List<Codice.CM.Data.DataObjIdPlusSegment>(5000);
            var storageSizeByRevisionId = new Dictionary<int, long>(revisionsToPurge.Count);

            foreach (RevisionRow revision in revisionsToPurge)
            {
                // Ceiling counts a partial last segment, so a 10,000,000-byte revision gives
                // 10,000,000 / 4,194,304 ≈ 2.38, which rounds up to 3 segments.
                ulong segmentCount = (ulong)System.Math.Ceiling(revision.Size / 4194304.0);

                for (ulong segment = 0; segment < segmentCount; segment++)
                {
                    remoteSegmentsPerPacket.Add(
                        new Codice.CM.Data.DataObjIdPlusSegment(revision.Id, segment));

                    if (remoteSegmentsPerPacket.Count >= 5000)
                    {
                        CalculateSegmentsSize(orgId, repId, remoteSegmentsPerPacket,
                            storageSizeByRevisionId, mGetSizeOnCloud, cancellationToken);
                        // The list is cleared after each flush so the next batch holds only
                        // segments not yet sized.
                        remoteSegmentsPerPacket.Clear();
                    }
                }
            }

            // Flushes the last partial batch; without it, segments after the final multiple of
            // 5000 would never be sized.
            if (remoteSegmentsPerPacket.Count > 0)
            {
                CalculateSegmentsSize(orgId, repId, remoteSegmentsPerPacket,
                    storageSizeByRevisionId, mGetSizeOnCloud, cancellationToken);
            }

            return storageSizeByRevisionId;
        }

        static void CalculateSegmentsSize(uint orgId, RepId repId,
            List<Codice.CM.Data.DataObjIdPlusSegment> segmentsToAsk,
            Dictionary<int, long> storageSizeByRevisionId,
            IGetSizeOnCloud getSizeOnCloud,
            CancellationToken cancellationToken)
        {
            List<long> sizes = getSizeOnCloud.GetSizeForSegments(
                orgId, repId, segmentsToAsk, cancellationToken);

            // Sizes are matched to segments by position, so this relies on the returned list
            // following the order of segmentsToAsk.
            for (int i = 0; i < segmentsToAsk.Count; i++)
            {
                int revId = (int)segmentsToAsk[i].ObjId;
                // One revision's segments can fall into more than one batch, so sizes are added to
                // any total already stored rather than overwriting it.
                if (!storageSizeByRevisionId.TryGetValue(revId, out long revSize))
                    revSize = 0;

                storageSizeByRevisionId[revId] = revSize + sizes[i];
            }
        }

        readonly IGetSizeOnCloud mGetSizeOnCloud;
    }
}
