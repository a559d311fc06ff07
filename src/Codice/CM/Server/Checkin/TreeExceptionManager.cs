/*
 * Validates a client's changed tree against the server tree before a checkin. One pass walks both
 * trees together, matching children by name. It throws when a client item is missing on the server
 * or a file was loaded at a different revision. It also collects CANT_CHECKIN_SAME_DATA entries
 * for checked-out items whose data matches the server. A second check gathers the parent revision
 * ids of the changed tree and has them verified against the repository.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;

namespace Codice.CM.Server.Checkin
{
    public static class TreeExceptionManager
    {
        /// <summary>
        /// Null trees give an empty array. Otherwise, entries accumulate in one list shared by the
        /// whole recursive walk, while some problems throw instead of being collected.
        /// </summary>
        public static CheckinException[] CheckSameDataAndConsistentParentException(
            ChangedNode changedTree, TreeNode serverTree, long loadedCset, bool bCheckChanged)
        {
            if (changedTree == null || serverTree == null)
                return new CheckinException[0];

            List<CheckinException> exceptions = new List<CheckinException>();
            CheckSameDataAndConsistentParentException(
                changedTree, serverTree, bCheckChanged, changedTree, loadedCset, exceptions);

            return exceptions.ToArray();
        }

        /// <summary>
        /// Ids come only from nodes outside added and xlinked branches; the fetched revisions are
        /// then checked against the requested ids.
        /// </summary>
        public static void CheckTreeIntegrity(uint orgId, RepId repId, ChangedNode changedTree)
        {
            if (changedTree == null)
                return;

            List<long> revIds = new List<long>();
            RecursivelyGetChildrenRevIds(changedTree, revIds);

            List<RevisionInfo> revisions = DataQueryFactory.Get().GetRevisionInfos(orgId, repId, revIds);
            CheckinOperationCommon.CheckRevisionsFoundInRep(repId, revisions, revIds);
        }

        /// <summary>
        /// Returns true when changedNode and everything below it carry the same data as serverNode,
        /// and adds a CANT_CHECKIN_SAME_DATA entry for it when bCheckChanged is set. Any real
        /// change below makes it false. A recursive call that returns true has already added its
        /// own entry, so an unchanged checked-out directory holding an unchanged checked-out file
        /// yields two entries.
        /// </summary>
        static bool CheckSameDataAndConsistentParentException(
            ChangedNode changedNode, TreeNode serverNode, bool bCheckChanged, ChangedNode changedTree, long loadedCset,
            List<CheckinException> exceptions)
        {
            if (changedNode.HasChildren)
            {
                // Set by any child that counts as a change: moved in, added, copied, deleted, an
                // xlink, a move source without a reference, or a child subtree that differs. Once
                // set, the node's own data is not compared.
                bool bNewChild = false;
                foreach (ChangedNode child in changedNode.Children)
                {
                    if (child.MovedDst)
                    {
                        bNewChild = true;
                        continue;
                    }

                    if (child.Added || child.Copied)
                    {
                        bNewChild = true;
                        continue;
                    }

                    if (child.Deleted)
                    {
                        bNewChild = true;
                        // Deleted subtrees are still walked to collect entries inside them;
                        // serverNode may be null here, hence the null-conditional lookup.
                        if (child.HasChildren)
                            CheckSameDataAndConsistentParentException(
                                child, serverNode?.GetChildByName(child.Name), bCheckChanged, changedTree, loadedCset,
                                exceptions);

                        continue;
                    }

                    if (child.Normal && child.Xlinked)
                    {
                        // With bCheckChanged off, the xlink is not compared at all and simply
                        // counts as a change.
                        if (bCheckChanged && !IsXlinkChanged(serverNode, child))
                        {
                            exceptions.Add(
                                new CheckinException(child.ItemId, new CmException("CANT_CHECKIN_SAME_DATA", string.Empty)));
                        }

                        bNewChild = true;
                        continue;
                    }

                    if (child.Normal || child.MovedSrc)
                    {
                        TreeNode serverChildNode = serverNode?.GetChildByName(child.Name);

                        // A Normal or MovedSrc child absent from the server directory was not in
                        // the loaded tree, so the checkin is aborted with its path and the loaded
                        // changeset.
                        if (serverChildNode == null)
                            throw new CmException("CHECKIN_NOT_LOADED_ITEM",
                                PathInChangedTreeResolver.Resolve(child.RevInfo.ItemId, changedTree), loadedCset);

                        if (child.MovedSrc && child.GetMoveReference() == null)
                        {
                            bNewChild = true;
                            continue;
                        }

                        CheckInconsistentParentException(
                            child, serverChildNode, changedTree, loadedCset);

                        // When a move reference exists, that node's data is compared with the
                        // server child instead of child itself.
                        ChangedNode childForComparison = child.GetMoveReference() != null
                            ? child.GetMoveReference()
                            : child;

                        if (!CheckSameDataAndConsistentParentException(
                                childForComparison, serverChildNode, bCheckChanged, changedTree, loadedCset,
                                exceptions))
                            bNewChild = true;
                    }
                }

                if (bNewChild)
                    return false;
            }

            // Only a checked-out Normal node can be reported as unchanged.
            if (!changedNode.CheckedOut ||
                !changedNode.Normal)
                return false;

            // Files compare content hash, while directories skip this and rely on their children.
            // A protection of -1 means none was sent, so it is not compared.
            if (!changedNode.IsDirectory() &&
                !changedNode.CheckinData.Hash.Equals(serverNode.RevInfo.Hash))
                return false;

            if (changedNode.CheckinData.ItemFSProtection != -1 &&
                changedNode.CheckinData.ItemFSProtection != serverNode.ItemFSProtection)
                return false;

            if (bCheckChanged)
                exceptions.Add(
                    new CheckinException(changedNode.ItemId, new CmException("CANT_CHECKIN_SAME_DATA", string.Empty)));

            return true;
        }

        /// <summary>
        /// A set protection that differs from serverNode's counts as changed. So does any missing
        /// server-side piece: the child found by ItemId, its xlink node form, or the xlink itself.
        /// Otherwise XlinkChangedChecker decides.
        /// </summary>
        static bool IsXlinkChanged(
            TreeNode serverNode, ChangedNode child)
        {
            if (child.CheckinData != null &&
                child.CheckinData.ItemFSProtection != -1 &&
                child.CheckinData.ItemFSProtection != serverNode.ItemFSProtection)
                return true;

            TreeNode serverChild = serverNode.GetChildByItemId(
                child.ItemId);

            if (serverChild == null)
                return true;

            if (!XlinkTreeNode.IsXlinkNode(serverChild))
                return true;

            Xlink serverXlink = XlinkTreeNode.GetXlink(serverChild);
            if (serverXlink == null)
                return true;

            return XlinkChangedChecker.IsChanged(serverXlink, child.Xlink);
        }

        static void CheckInconsistentParentException(
            ChangedNode changedNode, TreeNode serverNode,
            ChangedNode changedTree, long loadedCset)
        {
            // Only files are checked. A file whose revision id differs from the server child's
            // fails the checkin with WRONG_PARENT_IN_CHECKIN, its path and the loaded changeset.
            if (changedNode.IsDirectory())
                return;

            if (changedNode.RevInfo.Id == serverNode.RevInfo.Id)
                return;

            string path = PathInChangedTreeResolver.Resolve(
                changedNode.RevInfo.ItemId, changedTree);

            throw new CmException("WRONG_PARENT_IN_CHECKIN",
                path, loadedCset);
        }

        static void RecursivelyGetChildrenRevIds(ChangedNode node, List<long> revIds)
        {
            // Returning here also skips the whole subtree below an added or xlinked node.
            if (node.Added || node.Xlinked)
                return;

            long parentId = CheckinOperationCommon.GetParentId(node);

            // A parent id of -1 is not queried.
            if (parentId != -1)
                revIds.Add(parentId);

            if (!node.HasChildren)
                return;

            foreach (ChangedNode child in node.Children)
                RecursivelyGetChildrenRevIds(child, revIds);
        }
    }
}
