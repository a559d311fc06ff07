/*
 * Produces a version of a restored tree with every subtree removed whose item id the finder
 * already contains, so those items do not appear twice. Removal works on a separate tree built by
 * TreeOperations.BuildChangedNode. Nodes are addressed by paths built from the restored tree's
 * names, starting at "/".
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal class LoadedTwiceFilter
    {
        internal TreeNode GetFilteredTree(TreeNode restoredTree)
        {
            // The restored root itself must not be loaded at "/", so the filter never has to
            // remove the root.
            CmAssert.AssertFalse(mTreeNodeFinder.IsItemLoaded(
                "/", restoredTree.ItemId));

            // A non-directory root has no subtree to filter, so it is returned as given.
            if (!restoredTree.IsDirectory())
                return restoredTree;

            TreeOperations treeOps = new TreeOperations(
                mChangedNodeCreator);

            TreeNode filteredTree = treeOps.BuildChangedNode(restoredTree);

            FilterLoadedTwice(
                "/",
                restoredTree,
                filteredTree,
                treeOps);

            return filteredTree;
        }

        internal LoadedTwiceFilter(
            TreeNodeFinder finder,
            TreeOperations.INodeCreator changedNodeCreator)
        {
            mTreeNodeFinder = finder;
            mChangedNodeCreator = changedNodeCreator;
        }

        /// <summary>
        /// Depth-first over the restored tree; once a node is removed its children are not visited,
        /// because the whole subtree goes with it.
        /// </summary>
        void FilterLoadedTwice(
            string path,
            TreeNode restoredNode,
            TreeNode filteredTree,
            TreeOperations treeOps)
        {
            if (mTreeNodeFinder.ContainsItem(restoredNode.ItemId))
            {
                treeOps.RemoveNode(path, restoredNode.ItemId, filteredTree);
                return;
            }

            if (!restoredNode.HasChildren)
                return;

            foreach (TreeNode childNode in restoredNode.Children)
            {
                FilterLoadedTwice(
                    MergePathOperations.CombineCmPath(path, childNode.Name),
                    childNode,
                    filteredTree,
                    treeOps);
            }
        }

        TreeNodeFinder mTreeNodeFinder;
        TreeOperations.INodeCreator mChangedNodeCreator;
    }
}
