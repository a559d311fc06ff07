/*
 * Moves items inside a repository tree and checks the result in as a new changeset.
 * MoveOnWorkspace targets the changeset returned by GetMainBranch.FromRep and holds a cloud
 * workspace lock around the work. MoveOnWorkbench uses a caller-given branch and changeset and
 * returns the GUID of the resulting changeset. Both run through ApplyMoves. ApplyMoves builds a
 * changed tree from the base changeset's working tree and rewrites it with each move request in
 * list order. It then checks in only if that tree has any changes.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.Merge;
using Codice.CM.Common.Merge;

using PlasticPipe.Server;

using WebAdmin.WorkspaceApi.Controllers.Models.Requests;
using WebAdmin.WebApi.Controllers.Queries;
using Codice.CM.Common.Tree;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;

namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class MoveItems
    {
        public static void MoveOnWorkspace(
            string organization,
            RepId repId,
            List<MovedPathItem> moveRequests,
            bool ignoreCase,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);
            AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () =>
                {
                    // Branch and changeset come from the repository here, so workspace moves never
                    // take caller-chosen targets.
                    var branchInfo = GetMainBranch.FromRep(
                        orgId, repId, user);

                    ApplyMovesLockCloudWorkspace(orgId, repId,
                        branchInfo.BranchId, branchInfo.Changeset,
                        moveRequests, ignoreCase, user);
                });

            return;
        }

        public static System.Guid MoveOnWorkbench(
            string organization,
            RepId repId,
            long branchId,
            long changesetId,
            List<MovedPathItem> moveRequests,
            bool ignoreCase,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);
            long targetCsId = AuthenticatedCall.RunForOrganization<long>(
                organization,
                user,
                methodCall,
                () =>
                {
                    // No workspace lock is taken on this path, so keepLocks is false and a fresh
                    // GUID serves as the transaction id.
                    return ApplyMoves(orgId, repId, branchId, changesetId,
                        moveRequests, ignoreCase, false, user, System.Guid.NewGuid());
                });

            // When no move changes the tree, targetCsId equals changesetId. For example, moving
            // "/a" to "/a" returns the GUID of the input changeset itself.
            return ObjectFinder.FindChangeset(
                organization, repId, targetCsId, user, methodCall).GUID;
        }

        static void ApplyMovesLockCloudWorkspace(
            uint orgId,
            RepId repId,
            long branchId,
            long changesetId,
            List<MovedPathItem> moveRequests,
            bool ignoreCase,
            SEID user)
        {
            // The same id tags the lock and the check-in, so ReleaseLocks can find what Lock took.
            System.Guid lockTransactionId = System.Guid.NewGuid();

            LockCloudWorkspace.Lock(orgId,
                repId, lockTransactionId);

            try
            {
                ApplyMoves(orgId, repId, branchId, changesetId,
                    moveRequests, ignoreCase, true, user, lockTransactionId);
            }
            finally
            {
                // Runs even when a move or the check-in throws, so a failed request still releases
                // the lock.
                LockCloudWorkspace.ReleaseLocks(lockTransactionId);
            }
        }

        static long ApplyMoves(
            uint orgId,
            RepId repId,
            long branchId,
            long changesetId,
            List<MovedPathItem> moveRequests,
            bool ignoreCase,
            bool keepLocks,
            SEID user,
            System.Guid trId)
        {
            // Moves are applied to the working tree of changesetId, not to the branch head.
            ChangedNode chgTree = GenerateChangedTreeForItem(
                GetWorkingTree.FromChangesetId(orgId, repId, changesetId, user),
                moveRequests, ignoreCase);

            // An unchanged tree means nothing to commit, so the base changeset id is returned and
            // no check-in happens.
            if (!chgTree.HasChildren)
                return changesetId;

            // Try runs before Perform with the same tree, branch and changeset.
            Checkin.Try(orgId, repId, branchId, changesetId, chgTree, user);

            CheckInResult result = Checkin.Perform(
                orgId, repId, branchId, changesetId, chgTree, keepLocks, trId, user);

            return result.CreatedChangesetId;
        }

        static ChangedNode GenerateChangedTreeForItem(
            TreeNode workingTree,
            List<MovedPathItem> moveRequests,
            bool ignoreCase)
        {
            ChangedNode wkTree = ChangedTreeOperations.BuildChangedNode(
                workingTree);

            // Requests apply in order on one shared tree, so a later request sees the paths left
            // by earlier ones.
            foreach (var item in moveRequests)
            {
                ApplyMoved(item.SourcePath, item.DestinationPath, ignoreCase, wkTree);
            }

            // Runs once, after every move has been applied.
            ChangedTreeOperations.CutNodesFromTree(wkTree);

            return wkTree;
        }

        static void ApplyMoved(
            string srcPath,
            string dstPath,
            bool ignoreCase,
            ChangedNode chgTree)
        {
            // The comparison is exact even when ignoreCase is true, so "/a" to "/A" is still
            // processed as a move.
            if (srcPath.Equals(dstPath))
                return;

            ChangedNode srcParent = BuildChangedNode.FromExistingPath(
                MergePathOperations.GetParent(srcPath), chgTree, ignoreCase);
            // Both parents are marked checked out because each gains or loses a child.
            srcParent.CheckedOut = true;

            ChangedNode srcChld;
            // A source name missing under its parent aborts the whole request with ITEM_NOT_FOUND,
            // before any node is detached.
            if (!BuildChangedNode.TryFromExistingChildName(
                MergePathOperations.GetName(srcPath), ignoreCase, srcParent, out srcChld))
            {
                throw new CmException(
                    "ITEM_NOT_FOUND",
                    srcPath);
            }

            ChangedNode dstParent = BuildChangedNode.FromPathAndCreateDirIfMissing(
                MergePathOperations.GetParent(dstPath), chgTree, ignoreCase);

            dstParent.CheckedOut = true;

            // The child is detached first, then replaced by the two nodes built from it.
            srcParent.RemoveChild(srcChld);

            ChangedNode aggrNode;
            ChangedNode aggrLeaf;

            ChangedTreeOperations.BuildTreeMovedNodes(
                srcChld, MergePathOperations.GetName(dstPath),
                out aggrNode, out aggrLeaf);

            // The source parent keeps aggrNode, while the destination parent receives aggrLeaf
            // under the new name.
            srcParent.AddChild(aggrNode);

            dstParent.AddChild(aggrLeaf);
        }
    }
}
