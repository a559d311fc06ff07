/*
 * Finds the changeset where a branch and its parent branch last shared history. It resolves the
 * parent branch first. If the two heads are equal it returns that head directly; otherwise it asks
 * the merge engine for only the common ancestor of the branch head merged into the parent head.
 * When several ancestors come back, the highest changeset id is chosen.
 */
using System;

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public static class GetParentBranchCommonAncestor
    {
        public static bool TryGet(
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            IItemHandler itemHandler,
            IBranchHandler branchHandler,
            out long ancestorCsetId)
        {
            BranchInfo parentBranch = GetParentBranch(repInfo.Id, brInfo, itemHandler, branchHandler);

            // -1 is what callers see in ancestorCsetId whenever the method returns false.
            ancestorCsetId = -1;

            if (parentBranch == null)
                return false;

            // Equal head ids are themselves the ancestor, so the merge calculation is skipped.
            if (parentBranch.Changeset == brInfo.Changeset)
            {
                ancestorCsetId = parentBranch.Changeset;
                return true;
            }

            MergeResult mergeResult = itemHandler.CalculateMerge(
                BuildMergeSource(repInfo, parentBranch.Changeset, brInfo.Changeset));

            if (!IsValidMergeResult(mergeResult))
                return false;

            // When no merge is needed from the branch head into the parent head, the branch head
            // itself is reported as the ancestor.
            if (mergeResult.ResultStatus == MergeResultStatus.MergeNotNeeded ||
                mergeResult.ResultStatus == MergeResultStatus.MergeNotNeededAlreadyConnected)
            {
                ancestorCsetId = brInfo.Changeset;
                return true;
            }

            if (mergeResult.AncestorCsetIds == null || mergeResult.AncestorCsetIds.Length == 0)
                return false;

            ancestorCsetId = GetValidAncestor(mergeResult.AncestorCsetIds);
            return true;
        }

        static BranchInfo GetParentBranch(
            RepId repId,
            BranchInfo brInfo,
            IItemHandler itemHandler,
            IBranchHandler branchHandler)
        {
            // A ParentBranch of -1 means the id isn't stored on the branch. In that case the
            // parent is taken as the branch that owns the branch's parent changeset.
            if (brInfo.ParentBranch != -1)
                return branchHandler.GetBranchInfo(repId, brInfo.ParentBranch);

            ChangesetInfo parentCsetInfo =
                itemHandler.GetParentChangesetForBranch(repId, brInfo.Id);

            return branchHandler.GetBranchInfo(repId, parentCsetInfo.BranchId);
        }

        static MergeSource BuildMergeSource(
            RepositoryInfo repInfo, long parentBranchHead, long branchHead)
        {
            MergeSource mergeSource = new MergeSource();

            mergeSource.repInfo = repInfo;
            // The branch head is the merge source and the parent head is the destination, and the
            // flags request only the common ancestor.
            mergeSource.srcCsetId = branchHead;
            mergeSource.dstCsetId = parentBranchHead;

            mergeSource.mergeOptions =
                MergeOptions.Recursive | MergeOptions.Merge |
                MergeOptions.GetOnlyCommonAncestor;

            return mergeSource;
        }

        /// <summary>
        /// A null result, or any status other than the three listed, is treated as a failure.
        /// </summary>
        static bool IsValidMergeResult(MergeResult mergeResult)
        {
            if (mergeResult == null)
                return false;

            return mergeResult.ResultStatus == MergeResultStatus.AncestorCalculated ||
                   mergeResult.ResultStatus == MergeResultStatus.MergeNotNeeded ||
                   mergeResult.ResultStatus == MergeResultStatus.MergeNotNeededAlreadyConnected;
        }

        static long GetValidAncestor(long[] ancestorCsetIds)
        {
            // For example, ancestors [12, 40, 33] give 40, the highest id.
            if (ancestorCsetIds.Length == 1)
                return ancestorCsetIds[0];

            long validAncestor = ancestorCsetIds[0];

            for (int i = 1; i < ancestorCsetIds.Length; i++)
                validAncestor = Math.Max(validAncestor, ancestorCsetIds[i]);

            return validAncestor;
        }
    }
}
