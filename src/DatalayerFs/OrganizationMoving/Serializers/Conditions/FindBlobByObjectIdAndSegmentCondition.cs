/*
 * Matches pending blob rows whose object id and segment, taken together, form one of the given
 * pairs. Each row is turned into a DataObjIdPlusSegment and tested against a set built once.
 */
using System.Collections.Generic;

using Codice.CM.Data;

using DatalayerFs.Serializers;

namespace DatalayerFs.OrganizationMoving.Serializers.Conditions
{
    /// <summary>
    /// Pending blobs of the given revision segments.
    /// </summary>
    internal class FindBlobByObjectIdAndSegmentCondition : IFindCondition<BlobInLocalStorageRow>
    {
        internal FindBlobByObjectIdAndSegmentCondition(IEnumerable<DataObjIdPlusSegment> segments)
        {
            // Copies the pairs into a set, so duplicates collapse and later changes to the
            // caller's sequence do not affect matching.
            mSegments = new HashSet<DataObjIdPlusSegment>(segments);
        }

        bool IFindCondition<BlobInLocalStorageRow>.Matches(ref BlobInLocalStorageRow current)
        {
            return mSegments.Contains(new DataObjIdPlusSegment(current.ObjectId, current.Segment));
        }

        readonly HashSet<DataObjIdPlusSegment> mSegments;
    }
}
