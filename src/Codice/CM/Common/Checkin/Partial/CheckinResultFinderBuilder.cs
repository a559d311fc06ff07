/*
 * Builds an IResultFinder that maps changed items to the revisions, filesystem protections and
 * xlink targets found in a checkin result tree. FillCiResultTree walks the result tree
 * breadth-first and records only items the changes finder reports as changed, or whose ids are in
 * reusedDirItemIds. Moved-destination files then have their entries dropped. TranslateAddedNodes
 * matches each added node of the head changed tree to its result node by cm path and re-keys the
 * revision under the added node's item id. BuildFinder runs filling and translation in that order;
 * both steps are also public so callers can run them separately.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    /// <summary>
    /// T is the node type of the head changed tree; the cm path solver receives nodes of this type.
    /// </summary>
    public static class CheckinResultFinderBuilder<T>
        where T : ChangedNode
    {
        public interface ISolveXlink
        {
            /// <summary>
            /// Receives an xlink read from the result tree and the mount's repository spec, and
            /// returns the xlink stored in the finder under the original xlink's GUID.
            /// </summary>
            Xlink GetXlink(Xlink xlink, RepositorySpec parentRepSpec);
        }

        public interface ISolveNodeCmPath
        {
            string GetCmPath(T node);
        }

        //////////////////////////////////////
        //           Public
        //////////////////////////////////////

        public static IResultFinder BuildFinder(
            MountPointId mountId,
            RepositorySpec mountRepSpec,
            TreeNode resultCiTree,
            T headChgTree,
            ISolveXlink solveXlink,
            IChangesFinder chgFinder,
            ISolveNodeCmPath solveNodeCmPath,
            HashSet<long> reusedDirItemIds)
        {
            // Translation must come after filling, because it removes the revision the fill step
            // stored under the result node's item id.
            IResultFinder result = BuildFinderWithoutAddedTranslation(
                mountId, mountRepSpec, resultCiTree, headChgTree, solveXlink, chgFinder, reusedDirItemIds);

            TranslateAddedNodes(resultCiTree, headChgTree, result, solveNodeCmPath);

            return result;
        }

        public static List<T> GetAddedNodes(T headChgTree)
        {
            return GetChangedNodesBasedOnStatus(headChgTree, TreeNodeStatus.Added);
        }

        public static IResultFinder BuildFinderWithoutAddedTranslation(
            MountPointId mountId,
            RepositorySpec mountRepSpec,
            TreeNode resultCiTree,
            T headChgTree,
            ISolveXlink solveXlink,
            IChangesFinder chgFinder,
            HashSet<long> reusedDirItemIds)
        {

            // A null result tree gives an empty finder, and the moved-destination cleanup below is
            // skipped as well.
            IResultFinder result = new ResultFinder();
            if (resultCiTree == null)
                return result;

            FillCiResultTree(
                mountId,
                mountRepSpec,
                resultCiTree,
                solveXlink,
                result,
                chgFinder,
                reusedDirItemIds);

            //the revision of a directory could be changed (that's why it's in the result finder). When moving
            //the directory, the directory itself receives a Moved Destination flag and the children
            //get a Moved Source flag. The changes in revisions are in fact moved on the server without explicitly
            //changed. So the revisions of the moved items should be removed
            List<T> movedDsts = GetChangedNodesBasedOnStatus(headChgTree, TreeNodeStatus.MovedDst);
            // Checked-out nodes and directories keep their entries; only moved files that are not
            // checked out lose them.
            foreach (T movedDst in movedDsts)
            {
                if (movedDst.CheckedOut || movedDst.IsDirectory())
                    continue;

                result.RemoveResultRevision(movedDst.RevInfo.ItemId);
                result.RemoveResultFsProtection(movedDst.RevInfo.ItemId);
            }
            return result;
        }

        public static List<T> TranslateAddedNodes(
            TreeNode resultCiTree,
            T headChgTree,
            IResultFinder finder,
            ISolveNodeCmPath solveCmPath)
        {
            // Added nodes inside xlinked subtrees are not collected and so are not translated; the
            // list is returned for the caller's use.
            List<T> addedNodes = GetAddedNodes(headChgTree);
            foreach (T node in addedNodes)
                TranslateAddedItemId(node, resultCiTree, finder, solveCmPath);

            return addedNodes;
        }

        static void TranslateAddedItemId(
            T addedChg,
            TreeNode resultCiTree,
            IResultFinder finder,
            ISolveNodeCmPath solveCmPath)
        {
            // The added node is matched by cm path because its item id in the head changed tree
            // need not match the result node's id.
            string cmPath = solveCmPath.GetCmPath(addedChg);
            TreeNode node = TreeWalker.GetNodeForPath(cmPath, resultCiTree);
            // An added item with no node at its path in the result tree stops the build with
            // NotSupportedException.
            if (node == null)
                throw new System.NotSupportedException(string.Format(
                    "The result node cannot be found for {0}", cmPath));

            // The revision moves from the result node's id to the added node's id, so a lookup by
            // the added node's id finds the new revision.
            finder.RemoveResultRevision(node.RevInfo.ItemId);
            finder.UpdateResultRevision(addedChg.RevInfo.ItemId, node.RevInfo);

            finder.RemoveResultFsProtection(node.RevInfo.ItemId);
            finder.UpdateResultFsProtection(node.RevInfo.ItemId, node.ItemFSProtection);
        }

        ///////////////////////////////////////////////////////////////
        //           Private
        ///////////////////////////////////////////////////////////////

        static List<T> GetChangedNodesBasedOnStatus(
            T headChgTree,
            TreeNodeStatus targetStatus)
        {
            // This is a breadth-first search. An xlinked node is skipped along with its whole
            // subtree, because its children are never enqueued. A null root gives an empty list.
            List<T> result = new List<T>();

            if (headChgTree == null)
                return result;

            Queue<T> pendings = new Queue<T>();
            pendings.Enqueue(headChgTree);

            while (pendings.Count > 0)
            {
                T node = pendings.Dequeue();
                if (node.Xlinked)
                    continue;

                if (node.Status == targetStatus)
                    result.Add(node);

                if (node.HasChildren)
                    foreach (T child in node.Children)
                        pendings.Enqueue(child);
            }

            return result;
        }

        static void FillCiResultTree(
            MountPointId mountId,
            RepositorySpec mountRepSpec,
            TreeNode resultCiTree,
            ISolveXlink solveXlink,
            IResultFinder finder,
            IChangesFinder chgFinder,
            HashSet<long> reusedDirItemIds)
        {
            Queue<TreeNode> pendings = new Queue<TreeNode>();
            pendings.Enqueue(resultCiTree);

            while (pendings.Count > 0)
            {
                TreeNode node = pendings.Dequeue();

                // Nodes without revision info are not recorded, but their children are still
                // visited.
                if (node.RevInfo != null)
                {
                    // Ids in reusedDirItemIds are recorded even when the changes finder does not
                    // report them as changed.
                    if (chgFinder.IsItemChanged(mountId, node.RevInfo.ItemId) ||
                        reusedDirItemIds.Contains(node.RevInfo.ItemId))
                    {
                        finder.UpdateResultRevision(node.RevInfo.ItemId, node.RevInfo);

                        finder.UpdateResultFsProtection(node.RevInfo.ItemId, node.ItemFSProtection);
                    }
                }

                // Xlink nodes are checked by their own ItemId, while the resolved xlink and its
                // protection are keyed by the xlink GUID. Unlike GetChangedNodesBasedOnStatus,
                // this walk still enqueues the children of xlink nodes.
                if (XlinkTreeNode.IsXlinkNode(node) &&
                    chgFinder.IsItemChanged(mountId, node.ItemId))
                {
                    Xlink xlink = XlinkTreeNode.GetXlink(node);
                    finder.UpdateXlinkResult(
                        xlink.GUID, solveXlink.GetXlink(xlink, mountRepSpec));

                    finder.UpdateXlinkResultFsProtection(xlink.GUID, node.ItemFSProtection);
                }

                if (node.HasChildren)
                    foreach (TreeNode child in node.Children)
                        pendings.Enqueue(child);
            }
        }
    }
}
