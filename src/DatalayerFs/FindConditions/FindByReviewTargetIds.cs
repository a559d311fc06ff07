/*
 * Matches reviews whose target type equals one ObjectType and whose target id is in a set.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewTargetIds : IFindCondition<ReviewRow>
    {
        private HashSet<int> mTargetIds;
        private byte mTargetType;

        internal FindByReviewTargetIds(ICollection<int> ids, ObjectType type)
        {
            // The ids are copied into a new set, so later changes to the caller's collection do
            // not affect matching, and duplicates collapse.
            mTargetIds = new HashSet<int>(ids);
            mTargetType = (byte)type;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return current.TargetType == mTargetType && mTargetIds.Contains(current.TargetId);
        }
    }
}
