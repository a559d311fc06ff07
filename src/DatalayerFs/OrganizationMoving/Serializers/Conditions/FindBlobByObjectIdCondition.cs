/*
 * Matches pending blob rows whose object id is in the given set, whatever their segment.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.OrganizationMoving.Serializers.Conditions
{
    /// <summary>
    /// Pending blobs of the given revisions.
    /// </summary>
    internal class FindBlobByObjectIdCondition : IFindCondition<BlobInLocalStorageRow>
    {
        internal FindBlobByObjectIdCondition(HashSet<int> objectIds)
        {
            // Keeps the caller's set itself, not a copy, so changing that set after construction
            // changes what matches.
            mObjectIds = objectIds;
        }

        bool IFindCondition<BlobInLocalStorageRow>.Matches(ref BlobInLocalStorageRow current)
        {
            return mObjectIds.Contains(current.ObjectId);
        }

        readonly HashSet<int> mObjectIds;
    }
}
