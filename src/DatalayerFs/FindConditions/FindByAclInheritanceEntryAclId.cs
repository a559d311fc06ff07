/*
 * Find condition that matches ACL inheritance entry rows by AclId, using plain integer equality
 * against the value given at construction.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByAclInheritanceEntryAclId : IFindCondition<AclInheritanceEntryRow>
    {
        internal FindByAclInheritanceEntryAclId(
            int aclId)
        {
            mTargetAclId = aclId;
        }

        bool IFindCondition<AclInheritanceEntryRow>.Matches(
            ref AclInheritanceEntryRow current)
        {
            return mTargetAclId == current.AclId;
        }

        private int mTargetAclId;
    }
}
