/*
 * Find condition that matches ACL object rows whose Id equals the integer given at construction.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByAclObjectId : IFindCondition<AclObjectRow>
    {
        internal FindByAclObjectId(
            int id)
        {
            mTargetId = id;
        }

        bool IFindCondition<AclObjectRow>.Matches(
            ref AclObjectRow current)
        {
            return mTargetId == current.Id;
        }

        private int mTargetId;
    }
}
