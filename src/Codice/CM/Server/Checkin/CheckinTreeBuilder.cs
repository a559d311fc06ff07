/*
 * Builds the tree that results from a checkin. A new tree is built from serverTree through
 * TreeOperations with NodeCreator, and the changes in changedTree are applied to it. Every altered
 * node, plus the root, then takes its revision info and file-system protection from the node with
 * the same ItemId in ciResultTree. Nodes whose revision still has an empty GUID are completed
 * last, with full revisions fetched in one batch through IRevisionRetriever. The override must run
 * before completion, because completion inspects the revisions the override set.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Merge;

using Codice.LogWrapper;

namespace Codice.CM.Server.Checkin
{
    public class CheckinTreeBuilder
    {
        public static TreeNode BuildFullTree(
            uint orgId, TreeNode ciResultTree, TreeNode serverTree, ChangedNode changedTree,
            IRevisionRetriever revisionRetriever)
        {
            TreeOperations treeOperations = new TreeOperations(
                new NodeCreator());

            TreeNode newResolvedTree = treeOperations.BuildChangedNode(serverTree);

            ChangedTreeApplier changedTreeApplier = new ChangedTreeApplier(
                treeOperations, false);

            // ApplyChanges edits newResolvedTree in place and returns the nodes it altered; only
            // those nodes, not the whole tree, are refreshed below.
            List<TreeNode> alterNodes = changedTreeApplier.ApplyChanges(newResolvedTree, changedTree);

            // Content-only checkins skip the full-tree duplicate walk.
            if (changedTreeApplier.HasAppliedStructureChanges())
                DuplicatesInTreeChecker.CheckDuplicatesOnTree(newResolvedTree);

            // The root goes first so it is refreshed with the rest, even when ApplyChanges did not
            // return it.
            alterNodes.Insert(0, newResolvedTree);

            OverrideNewRevisionsAndFSProtections(alterNodes, ciResultTree);
            FixIncompleteRevisions(
                orgId, ciResultTree.RevInfo.RepId, alterNodes, revisionRetriever);

            return newResolvedTree;
        }

        /// <summary>
        /// Nodes are matched to resultTree by ItemId; a null tree or list leaves every node
        /// unchanged.
        /// </summary>
        static void OverrideNewRevisionsAndFSProtections(
            List<TreeNode> nodes, TreeNode resultTree)
        {
            if (resultTree == null || nodes == null)
                return;

            Dictionary<object, TreeNode> itemTreeNodeCache =
                new Dictionary<object, TreeNode>();

            FillItemTreeNodeCache(resultTree, itemTreeNodeCache);

            foreach (TreeNode node in nodes)
            {
                TreeNode ciResultTreeNode;

                // A node with no counterpart is logged and then asserted, as the result tree is
                // expected to hold every altered item.
                if (!itemTreeNodeCache.TryGetValue(node.ItemId, out ciResultTreeNode))
                {
                    mLogCI.WarnFormat("The revision of the item {0} was not found in the result tree (old revid:{1})",
                        node.RevInfo.ItemId, node.RevInfo.Id);
                    CmAssert.AssertIsNotNull(ciResultTreeNode);
                }

                node.UpdateRevisionInfo(ciResultTreeNode.RevInfo);
                node.ItemFSProtection = ciResultTreeNode.ItemFSProtection;
            }
        }

        /// <summary>
        /// If an ItemId appears more than once, the node visited last in this depth-first walk
        /// wins.
        /// </summary>
        static void FillItemTreeNodeCache(
            TreeNode node, Dictionary<object, TreeNode> cache)
        {
            cache[node.ItemId] = node;

            if (!node.HasChildren) return;

            foreach (TreeNode child in node.Children)
                FillItemTreeNodeCache(child, cache);
        }

        /// <summary>
        /// A revision with an empty GUID is replaced whole by the fetched RevisionInfo with the
        /// same id; nodes without RevInfo are left alone.
        /// </summary>
        static void FixIncompleteRevisions(
            uint orgId,
            RepId repId,
            List<TreeNode> nodes,
            IRevisionRetriever revisionRetriever)
        {
            Dictionary<long, RevisionInfo> rev2Complete = GetRevisionsToComplete(
                orgId, repId, nodes, revisionRetriever);

            if (rev2Complete.Count == 0)
                return;

            foreach (TreeNode node in nodes)
            {
                if (node.RevInfo == null) continue;

                RevisionInfo newRevision;

                if (rev2Complete.TryGetValue(node.RevInfo.Id, out newRevision))
                    node.RevInfo = newRevision;
            }
        }

        /// <summary>
        /// Collects the ids of revisions whose GUID is still empty and fetches them in one call.
        /// The result pairs revIds[i] with revisions[i], so the retriever must return one revision
        /// per id in request order, and a repeated id makes Dictionary.Add throw. Example: ids [7,
        /// 9] with results [r7, r9] give {7: r7, 9: r9}.
        /// </summary>
        static Dictionary<long, RevisionInfo> GetRevisionsToComplete(
            uint orgId,
            RepId repId,
            List<TreeNode> nodes,
            IRevisionRetriever revisionRetriever)
        {
            List<long> revIds = new List<long>();

            foreach (TreeNode node in nodes)
            {
                if (node.RevInfo == null)
                    continue;

                if (node.RevInfo.GUID != System.Guid.Empty)
                    continue;

                revIds.Add(node.RevInfo.Id);
            }

            Dictionary<long, RevisionInfo> result =
                new Dictionary<long, RevisionInfo>();

            // When nothing is incomplete, the retriever is not called.
            if (revIds.Count == 0)
                return result;

            List<RevisionInfo> revisions = revisionRetriever.GetRevisionInfos(
                orgId, repId, revIds);

            for (int i = 0; i < revIds.Count; i++)
                result.Add(revIds[i], revisions[i]);

            return result;
        }

        class NodeCreator : TreeOperations.INodeCreator
        {
            /// <summary>
            /// Copies name, revision and protection into a plain TreeNode. Only a ChangedNode whose
            /// ItemId is a Guid is wrapped in an XlinkTreeNode carrying its Xlink; any other node
            /// gets the plain copy.
            /// </summary>
            public TreeNode InstanceNode(TreeNode node)
            {
                TreeNode newNode = new TreeNode(node.Name, node.RevInfo, node.ItemFSProtection);

                if (!(node.ItemId is System.Guid))
                    return newNode;

                ChangedNode changedNode = node as ChangedNode;

                if (changedNode == null)
                    return newNode;

                return new XlinkTreeNode(newNode, changedNode.Xlink);
            }
        }


        /// <summary>
        /// Implementations must return revisions in the same order and count as revIds, since
        /// GetRevisionsToComplete pairs them by index.
        /// </summary>
        public interface IRevisionRetriever
        {
            List<RevisionInfo> GetRevisionInfos(
                uint orgId, RepId repId, List<long> revIds);
        }

        static readonly ILog mLogCI = LogManager.GetLogger("Checkin");
    }

}
