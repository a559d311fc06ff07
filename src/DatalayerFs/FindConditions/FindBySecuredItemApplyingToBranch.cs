/*
 * Selects the secured item rows that apply to one branch: a row matches when its AffectedBranchId
 * equals the given id or is -1.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindBySecuredItemApplyingToBranch : IFindCondition<SecuredItemRow>
    {
        internal FindBySecuredItemApplyingToBranch(int branchId)
        {
            mBranchId = branchId;
        }

        bool IFindCondition<SecuredItemRow>.Matches(ref SecuredItemRow current)
        {
            // A -1 row passes for every branchId; for example, with branchId 7, rows holding 7 or
            // -1 match and a row holding 3 does not.
            return current.AffectedBranchId == mBranchId ||
                current.AffectedBranchId == -1;
        }

        readonly int mBranchId;
    }
}
