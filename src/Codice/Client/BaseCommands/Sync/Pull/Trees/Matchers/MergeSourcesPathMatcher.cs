/*
 * Walks the changed tree breadth-first alongside the nodes found at the same path in each
 * merge-source tree, converting changed nodes through the node converter when a merge source holds
 * a matching item. Each queued entry pairs a changed node with its same-path merge-source nodes.
 * Once a node is processed, its children are queued with their own matches, looked up by name. A
 * child with no compatible same-named node in any merge source is dropped, and so is its whole
 * subtree. Added items that become copies are recorded in the shared loaded-items checker, which
 * later added nodes consult.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MergeSourcesPathMatcher
    {
        /// <summary>
        /// gitRevisionByChgNode holds the git revision known for each changed node. Normal nodes
        /// missing from it are never converted, while added ones still go on with a null revision.
        /// </summary>
        internal static void MatchMergeSourcesByPath(
            TreeChangedNode chgTree,
            IList<TreeNode> mergesSourceTrees,
            PlasticNodeConverter nodeConverter,
            PlasticLoadedItemsChecker loadedItemsChecker,
            GitSameRevisionChecker sameRevisionChecker,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            // The root change is paired with the full merge-source trees. Below it, every level is
            // matched by child name only.
            MergeSourcePendingChg root = new MergeSourcePendingChg(
                chgTree, mergesSourceTrees);

            // A node's children are queued only after the node itself has been processed, so each
            // parent is converted before its children are examined.
            Queue<MergeSourcePendingChg> pendings = new Queue<MergeSourcePendingChg>();
            pendings.Enqueue(root);
            while (pendings.Count > 0)
            {
                MergeSourcePendingChg pending = pendings.Dequeue();
                ProcessChangeMergeSources(
                    pending,
                    nodeConverter,
                    loadedItemsChecker,
                    sameRevisionChecker,
                    gitRevisionByChgNode);

                EnqueueMergeSourcesChildren(pending, pendings);
            }
        }

        /// <summary>
        /// Only Normal and Added nodes are considered. Normal files go through
        /// ConvertChangedToReplaced, Added xlinks through ConvertAddedXlinkToCopiedXlink, and other
        /// Added items through ConvertAddedToCopied.
        /// </summary>
        static void ProcessChangeMergeSources(
            MergeSourcePendingChg pending,
            PlasticNodeConverter nodeConverter,
            PlasticLoadedItemsChecker loadedItemsChecker,
            GitSameRevisionChecker sameRevisionChecker,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            if (!pending.ChgNode.Normal && !pending.ChgNode.Added)
                return;

            string gitRevision;

            // A Normal node qualifies only as a non-xlink file with a recorded git revision.
            if (pending.ChgNode.Normal)
            {
                if (pending.ChgNode.IsDirectory())
                    return;
                if (pending.ChgNode.Xlinked)
                    return;

                if (!gitRevisionByChgNode.TryGetValue(pending.ChgNode, out gitRevision))
                    return;

                TreeNode node = GetNodeForChanged(
                    pending.MergeSources, pending.ChgNode, gitRevision, sameRevisionChecker);
                if (node == null)
                    return;

                nodeConverter.ConvertChangedToReplaced(
                    pending.ChgNode, node.RevInfo);
                return;
            }

            // An added xlink is matched by the repository it points to and its changeset, not by
            // git revision.
            if (pending.ChgNode.Xlinked)
            {
                XlinkTreeNode xlinkNode = GetNodeForAddedXlink(
                    pending.MergeSources, pending.ChgNode);
                if (xlinkNode == null)
                    return;

                nodeConverter.ConvertAddedXlinkToCopiedXlink(
                    pending.ChgNode, xlinkNode.Xlink);
                return;
            }

            // A missing revision becomes null, so the node can still be matched through the
            // fallback candidate in GetNodeForAdded.
            if (!gitRevisionByChgNode.TryGetValue(pending.ChgNode, out gitRevision))
                gitRevision = null;

            TreeNode node2 = GetNodeForAdded(
                pending.MergeSources,
                pending.ChgNode,
                gitRevision,
                loadedItemsChecker,
                sameRevisionChecker);
            if (node2 == null)
                return;

            nodeConverter.ConvertAddedToCopied(
                pending.ChgNode, gitRevision, node2.RevInfo);

            // this added element becomes a copied, so flag as loaded node
            // to avoid processing it again for not as added
            loadedItemsChecker.AddLoadedItem(pending.ChgNode.RevInfo);
        }

        /// <summary>
        /// Deleted and moved-source children are skipped. So is any child that finds no match in
        /// the merge sources, which leaves its descendants unvisited.
        /// </summary>
        static void EnqueueMergeSourcesChildren(
            MergeSourcePendingChg pending,
            Queue<MergeSourcePendingChg> pendings)
        {
            if (!pending.ChgNode.HasChildren)
                return;

            foreach (TreeChangedNode chgChild in pending.ChgNode.Children)
            {
                if (chgChild.Deleted)
                    continue;
                if (chgChild.MovedSrc)
                    continue;

                var children =
                    GetMergeSourcesForChild(pending.MergeSources, chgChild);
                if (children == null)
                    continue;

                pendings.Enqueue(new MergeSourcePendingChg(chgChild, children));
            }
        }

        /// <summary>
        /// Looks the child up by name in every parent merge-source node and keeps the hits of
        /// compatible node type. It returns null instead of an empty list: with two merge sources
        /// and no compatible child of that name in either, the child is not queued.
        /// </summary>
        static IList<TreeNode> GetMergeSourcesForChild(
            IList<TreeNode> parentMergeSources,
            TreeChangedNode chgChild)
        {
            if (chgChild.Deleted)
                return null;

            if (chgChild.MovedSrc)
                return null;

            if (parentMergeSources == null || parentMergeSources.Count == 0)
                return null;

            IList<TreeNode> childrenOnMergeSource =
                new List<TreeNode>();

            foreach (TreeNode parentMergeSource in parentMergeSources)
            {
                TreeNode childOnMergeSource =
                    parentMergeSource.GetChildByName(chgChild.Name);

                if (childOnMergeSource == null)
                    continue;

                if (!GitNodeTypeComparer.AreCompatibleNodeTypes(
                        childOnMergeSource, chgChild))
                    continue;

                childrenOnMergeSource.Add(childOnMergeSource);
            }

            if (childrenOnMergeSource.Count == 0)
                return null;

            return childrenOnMergeSource;
        }

        /// <summary>
        /// Nodes without RevInfo or already loaded are ignored. The first node with the same git
        /// revision is returned at once; otherwise the first remaining eligible node is used. For
        /// sources A (loaded), B and C with no revision match, B is returned.
        /// </summary>
        static TreeNode GetNodeForAdded(
            IList<TreeNode> mergeSourceNodes,
            TreeChangedNode addedChg,
            string addedGitRevision,
            PlasticLoadedItemsChecker loadedItemChecker,
            GitSameRevisionChecker sameRevisionChecker)
        {
            if (mergeSourceNodes == null || mergeSourceNodes.Count == 0)
                return null;

            IList<TreeNode> otherSameNodes =
                new List<TreeNode>();

            foreach (TreeNode mergeSourceNode in mergeSourceNodes)
            {
                if (mergeSourceNode.RevInfo == null)
                    continue;

                if (loadedItemChecker.IsItemAlreadyLoaded(mergeSourceNode.RevInfo))
                    continue;

                if (sameRevisionChecker.IsSameRevision(
                        addedGitRevision, mergeSourceNode.RevInfo))
                    return mergeSourceNode;

                otherSameNodes.Add(mergeSourceNode);
            }

            if (otherSameNodes.Count == 0)
                return null;

            return otherSameNodes[0];
        }

        /// <summary>
        /// Among merge-source xlinks pointing to the same repository, one with an equal changeset
        /// GUID is returned at once; otherwise the first one pointing there is used.
        /// </summary>
        static XlinkTreeNode GetNodeForAddedXlink(
            IList<TreeNode> mergeSourceNodes,
            TreeChangedNode addedChg)
        {
            if (mergeSourceNodes == null || mergeSourceNodes.Count == 0)
                return null;

            IList<XlinkTreeNode> otherSameXlinkNodes =
                new List<XlinkTreeNode>();

            foreach (XlinkTreeNode xlinkNode in mergeSourceNodes)
            {
                if (!ArePointingToSameRepository(
                        xlinkNode.Xlink, addedChg.Xlink))
                    continue;

                if (xlinkNode.Xlink.ChangesetGuid == addedChg.Xlink.ChangesetGuid)
                    return xlinkNode;

                otherSameXlinkNodes.Add(xlinkNode);
            }

            if (otherSameXlinkNodes.Count == 0)
                return null;

            return otherSameXlinkNodes[0];
        }

        /// <summary>
        /// Only a node with the same ItemId and the same git revision is returned. There is no
        /// fallback, so a Normal file whose revision differs in every merge source stays as it is.
        /// </summary>
        static TreeNode GetNodeForChanged(
            IList<TreeNode> mergeSourceNodes,
            TreeChangedNode changedChg,
            string changedGitRevision,
            GitSameRevisionChecker sameRevisionChecker)
        {
            if (mergeSourceNodes == null || mergeSourceNodes.Count == 0)
                return null;

            if (changedChg.Xlinked)
                return null;

            if (changedChg.IsDirectory())
                return null;

            foreach (TreeNode mergeSourceNode in mergeSourceNodes)
            {
                if (mergeSourceNode.RevInfo == null)
                    continue;

                if (mergeSourceNode.RevInfo.ItemId != changedChg.RevInfo.ItemId)
                    continue;

                if (sameRevisionChecker.IsSameRevision(
                        changedGitRevision, mergeSourceNode.RevInfo))
                    return mergeSourceNode;
            }

            return null;
        }

        /// <summary>
        /// The relative flags must agree. Repository names are compared only when the repository is
        /// not relative, and servers only when the server is not relative, ignoring case. Two
        /// xlinks both marked relative repository and relative server return true without touching
        /// RepSpec.
        /// </summary>
        static bool ArePointingToSameRepository(
            Xlink xlink1,
            Xlink xlink2)
        {
            if (xlink1.RelativeRepository != xlink2.RelativeRepository)
                return false;

            if (xlink1.RelativeServer != xlink2.RelativeServer)
                return false;

            if (!xlink1.RelativeRepository &&
                xlink1.RepSpec.Name != xlink2.RepSpec.Name)
                return false;

            if (xlink1.RelativeServer)
                return true;

            return xlink1.RepSpec.Server.Equals(xlink2.RepSpec.Server,
                System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For queued children the merge-source list always holds at least one node. Only the root
        /// carries whatever list the caller passed.
        /// </summary>
        class MergeSourcePendingChg
        {
            internal MergeSourcePendingChg(
                TreeChangedNode chg, IList<TreeNode> mergeSources)
            {
                ChgNode = chg;
                MergeSources = mergeSources;
            }

            internal TreeChangedNode ChgNode;
            internal IList<TreeNode> MergeSources;
        }
    }
}
