/*
 * Matches reviews whose target is one given object: both the target type, stored as the byte code
 * of ObjectType, and the target id must be equal.
 */
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewTargetId : IFindCondition<ReviewRow>
    {
        private int mTargetId;
        private byte mTargetType;

        internal FindByReviewTargetId(int id, ObjectType type)
        {
            mTargetId = id;
            mTargetType = (byte)type;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return current.TargetType == mTargetType && current.TargetId == mTargetId;
        }
    }
}
