/*
 * Resolves a writable xlink conflict by calculating a merge inside the xlinked repository. It
 * first finds that repository: the parent one for relative-repository xlinks, otherwise by name
 * through the repository handler service. It then finds the destination branch through xlink
 * branch expansion and builds the expanded merge source, with a resolver that maps xlink changeset
 * GUIDs to ids. The item handler calculates the merge, and the outcome is packaged with the
 * conflict and its workspace path. Missing branches, changesets or repositories raise CmException.
 */
using System;
using System.Collections;

using Codice.Client.BaseCommands.Merge;

namespace Codice.CM.Server.Merge
{
    internal static class WritableXlinkConflictResolver
    {
        /// <summary>
        /// Builds the expanded merge source first, because both the merge calculation and the
        /// returned object need it.
        /// </summary>
        internal static SolvedWritableXlinkConflict ResolveConflict(
            uint orgId,
            Common.MergeSource mergeSource,
            Common.Merge.WritableXlinkConflict conflict,
            string parentPath,
            Guid trId,
            Common.SEID user,
            string clientMachine,
            Interfaces.IServerBranchHandler brHandler,
            Interfaces.IServerItemHandler itemHandler)
        {
            Common.MergeSource expandedMergeSource = GetMergeSource(
                orgId,
                mergeSource,
                conflict,
                trId,
                user,
                clientMachine,
                brHandler,
                itemHandler);

            Common.Merge.CalculateMergeResult calculateMergeResult =
                itemHandler.InternalCalculateMergeToForXlink(
                    orgId,
                    expandedMergeSource,
                    trId, user, clientMachine);

            // Prefers the destination difference's path, falling back to the source side when
            // there is no destination difference.
            string diffWorkspacePath = conflict.DstDiff != null
                ? conflict.DstDiff.Path : conflict.SrcDiff.Path;

            // parentPath is joined to the difference path by plain concatenation, with no
            // separator added.
            return new SolvedWritableXlinkConflict(conflict,
                expandedMergeSource, calculateMergeResult,
                parentPath + diffWorkspacePath);
        }

        /// <summary>
        /// Returns the first operation to apply when it is a DiffXlinkChanged. Returns null for a
        /// null or empty list, or when the first operation is of another type.
        /// </summary>
        internal static Common.Merge.DiffXlinkChanged GetResultDiff(
            Common.Merge.WritableXlinkConflict conflict)
        {
            IList operations = conflict.GetOperationsToApply();

            if (operations == null || operations.Count == 0)
                return null;

            return operations[0] as Common.Merge.DiffXlinkChanged;
        }

        /// <summary>
        /// The repository must be resolved before the branch, because branch expansion and
        /// changeset lookup run against the xlinked repository.
        /// </summary>
        static Common.MergeSource GetMergeSource(
            uint orgId,
            Common.MergeSource containerMergeSource,
            Common.Merge.WritableXlinkConflict conflict,
            Guid trId,
            Common.SEID user,
            string clientMachine,
            Interfaces.IServerBranchHandler brHandler,
            Interfaces.IServerItemHandler itemHandler)
        {
            Common.RepositoryInfo xlinkRepInfo = GetWritableXlinkConflictRepositoryInfo(
                orgId,
                containerMergeSource.repInfo,
                conflict,
                user,
                clientMachine);

            long dstBranchId = GetDestinationBranchId(
                orgId,
                xlinkRepInfo,
                containerMergeSource,
                conflict,
                trId,
                user,
                clientMachine,
                brHandler,
                itemHandler);

            Common.MergeSource result = ResolveWritableXlinkMergeSource.GetMergeSource(
                containerMergeSource,
                conflict,
                xlinkRepInfo,
                dstBranchId,
                -1,
                new ResolveChangesetXlink(
                    orgId, trId, user, clientMachine, itemHandler));

            return result;
        }

        /// <summary>
        /// Returns -1 when the container merge has no destination branch or when expansion yields
        /// no branch. Otherwise it returns the matching branch in the xlinked repository.
        /// </summary>
        static long GetDestinationBranchId(
            uint orgId,
            Common.RepositoryInfo xlinkRepInfo,
            Common.MergeSource source,
            Common.Merge.WritableXlinkConflict conflict,
            Guid trId,
            Common.SEID user,
            string clientMachine,
            Interfaces.IServerBranchHandler brHandler,
            Interfaces.IServerItemHandler itemHandler)
        {
            if (source.dstBrId == -1)
                return -1;

            Common.BranchInfo dstBranchInfo = brHandler.GetBranchInfo(
                orgId,
                source.repInfo.Id,
                source.dstBrId,
                trId,
                user,
                clientMachine);

            if (dstBranchInfo == null)
                throw new Common.CmException("BR_NOT_FOUND",
                    string.Format("br:{0}@{1}",
                        source.dstBrId,
                        source.repInfo.GetRepSpec()));

            // The xlink chosen here supplies the changeset GUID, which is resolved to a changeset
            // id in the xlinked repository.
            Common.Tree.Xlink xlink = GetXlinkForDestinationBranch(conflict);

            Common.ChangesetInfo csInfo = itemHandler.GetChangesetInfo(
                orgId,
                xlinkRepInfo.Id,
                xlink.ChangesetGuid,
                trId,
                user,
                clientMachine);

            if (csInfo == null)
                throw new Common.CmException("CS_NOT_FOUND",
                    string.Format("cs:{0}@{1}",
                        xlink.ChangesetGuid,
                        xlinkRepInfo.GetRepSpec()));

            string xlinkBranchRegex = string.Empty;
            // Asks the expander for the xlinked repository's branch that corresponds to the
            // destination branch at that changeset, passing helpers backed by the branch handler
            // and the org.
            Common.BranchInfo xlinkBranchInfo =
                Codice.Client.Common.Xlinks.XlinkBranchExpander.GetXlinkExpansionBranchInfo(
                    xlinkRepInfo,
                    xlinkBranchRegex,
                    GetXlinkForDestinationBranch(conflict),
                    csInfo.ChangesetId,
                    dstBranchInfo,
                    dstBranchInfo,
                    false,
                    null,
                    new MergeToBranchExpansionGetBranchInfo(
                        orgId, trId, user, clientMachine, brHandler),
                    new MergeToBranchExpansionCreateBranch(
                        orgId, trId, user, clientMachine, brHandler),
                    new MergeToBranchExpansionGetChangesetInfo(
                        orgId, trId));

            if (xlinkBranchInfo != null)
                return xlinkBranchInfo.BranchId;

            return -1;
        }

        /// <summary>
        /// Precedence: the xlink of the resolved result operation, then the destination xlink, then
        /// the source base xlink, and finally the source xlink.
        /// </summary>
        static Common.Tree.Xlink GetXlinkForDestinationBranch(
            Common.Merge.WritableXlinkConflict conflict)
        {
            Common.Merge.DiffXlinkChanged resultDiff = GetResultDiff(conflict);

            if (resultDiff != null)
                return resultDiff.Xlink;

            if (conflict.Dst != null)
                return conflict.Dst.Xlink;

            if (conflict.Src.BaseXlink != null)
                return conflict.Src.BaseXlink;

            return conflict.Src.Xlink;
        }

        static Common.RepositoryInfo GetWritableXlinkConflictRepositoryInfo(
            uint orgId,
            Common.RepositoryInfo parentRepInfo,
            Common.Merge.WritableXlinkConflict conflict,
            Common.SEID user,
            string clientMachine)
        {
            // A copy merge takes the source xlink, any other merge takes the destination xlink.
            // Only relative-server xlinks are accepted.
            Common.Tree.Xlink xlink = conflict.IsCopyMerge
                ? conflict.Src.Xlink : conflict.Dst.Xlink;

            if (!xlink.RelativeServer)
                throw new Exception(
                    "merge-to only can work with relative server");

            if (xlink.RelativeRepository)
                return parentRepInfo;

            // The repository handler is found at run time by service name and cast to the server
            // interface.
            Interfaces.IServerRepositoryHandler repHandler =
                (Interfaces.IServerRepositoryHandler)
                ServiceGarage.Get().FindExternalService("RepositoryHandler");

            Common.RepositoryInfo xlinkRepInfo = repHandler.GetRepositoryInfo(
                orgId, xlink.RepSpec.Name, user, clientMachine);

            if (xlinkRepInfo == null)
                throw new Common.CmException(
                    "REP_NOT_FOUND",
                    xlink.RepSpec.Name);

            return xlinkRepInfo;
        }

        /// <summary>
        /// Maps an xlink's changeset GUID to the changeset id in the given repository, throwing
        /// CS_NOT_FOUND when the lookup returns null.
        /// </summary>
        internal class ResolveChangesetXlink :
            ResolveWritableXlinkMergeSource.IResolveXlinkChangeset
        {
            internal ResolveChangesetXlink(uint orgId,
                Guid trId, Common.SEID user, string clientMachine,
                Interfaces.IServerItemHandler itemHandler)
            {
                mOrgId = orgId;
                mTrId = trId;
                mUser = user;
                mClientMachine = clientMachine;
                mItemHandler = itemHandler;
            }

            long ResolveWritableXlinkMergeSource.
                IResolveXlinkChangeset.Resolve(
                    Common.RepositoryInfo repInfo, Common.Tree.Xlink xlink)
            {
                Common.ChangesetInfo csInfo = mItemHandler.GetChangesetInfo(
                    mOrgId,
                    repInfo.Id,
                    xlink.ChangesetGuid,
                    mTrId, mUser, mClientMachine);

                if (csInfo == null)
                    throw new Common.CmException(
                        "CS_NOT_FOUND", xlink.ChangesetGuid);

                return csInfo.ChangesetId;
            }

            Interfaces.IServerItemHandler mItemHandler;
            uint mOrgId;
            Guid mTrId;
            Common.SEID mUser;
            string mClientMachine;
        }
    }
}
