/*
 * Resolves the branch a UVCS connection points at. A branch target is looked up directly. A
 * changeset target is first resolved through its changeset to the branch that holds it. Any other
 * target type yields null. A missing changeset or branch raises a CmException instead of returning
 * null.
 */
using Codice.CM.Common;
using Codice.CM.Common.Workspaces;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    internal static class GetCheckoutBranch
    {
        internal static BranchInfo FromUvcsConnection(
            string server,
            RepId repId,
            int targetId,
            UvcsConnectionTargetType targetType)
        {
            if (targetType != UvcsConnectionTargetType.Changeset &&
                targetType != UvcsConnectionTargetType.Branch)
                return null;

            // For a branch target the target id already is the branch id; the int is widened to
            // long unchanged.
            long branchId = targetId;
            if (targetType == UvcsConnectionTargetType.Changeset)
            {
                ChangesetInfo csetInfo = GetTargetHandler.GetItemHandler(server)
                   .GetChangesetInfo(repId, targetId);

                if (csetInfo == null)
                    throw new CmException(
                        "CHANGESET_DOESNTEXIST", new object[] { targetId });

                branchId = csetInfo.BranchId;
            }

            BranchInfo branchInfo = GetTargetHandler.GetBranchHandler(server).GetBranchInfo(repId, branchId);

            if (branchInfo == null)
                throw new CmException(
                    "BR_NOT_FOUND", new object[] { branchId });

            return branchInfo;
        }
    }
}
