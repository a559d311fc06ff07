/*
 * Builds a copy of a tree through TreeOperations and applies a set of local changes to that copy.
 * The copy is made with a node creator that turns every node into a Normal ChangedNode. If the
 * changes are flagged as checked out, CheckoutNode is called on the copy's root, and then the copy
 * and the changes go to ChangedTreeApplier. When the trees are pruned, a failure while applying is
 * logged and replaced by a CmException with a fixed key.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.CM.Server.Merge;

using Codice.LogWrapper;

namespace Codice.CM.Server.Diff
{
    internal static class ApplyLocalChangesToTree
    {
        internal static TreeNode ApplyChanges(
            TreeNode tree, ChangedNode changes, bool bPrunedTrees)
        {
            // With no changes the input tree itself is returned, not a copy, so callers cannot
            // assume the result is a separate tree.
            if (changes == null)
                return tree;

            TreeOperations treeOps = new TreeOperations(new NodeCreator());
            // The copy is built before the try block, so errors raised while copying propagate
            // unchanged even for pruned trees.
            TreeNode changedTree = treeOps.BuildChangedNode(tree);

            try
            {
                if (changes.CheckedOut)
                    treeOps.CheckoutNode(changedTree);

                ChangedTreeApplier changedTreeApplier = new ChangedTreeApplier(treeOps, true);
                changedTreeApplier.ApplyChanges(changedTree, changes);

                return changedTree;
            }
            catch (Exception ex)
            {
                // Only pruned trees get the translated error; for full trees the original
                // exception and its stack trace propagate through the bare throw.
                if (!bPrunedTrees)
                    throw;

                mLog.ErrorFormat(
                    "The local changes cannot be applied, due presumably to the security permissions. Error: {0}",
                    ex.Message);
                mLog.DebugFormat("StackTrace: {0}{1}", Environment.NewLine, ex.StackTrace);
                throw new CmException("PRUNED_DIFF_LOCAL_CHGS_CANNOT_BE_APPLIED");
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Diff");

        /// <summary>
        /// Every node starts as Normal, keeping its name, revision info and file-system
        /// protection. An xlink is carried over from either an xlink node or an existing
        /// ChangedNode.
        /// </summary>
        class NodeCreator : TreeOperations.INodeCreator
        {
            TreeNode TreeOperations.INodeCreator.InstanceNode(TreeNode node)
            {
                ChangedNode result = new ChangedNode(
                    node.Name, node.RevInfo, TreeNodeStatus.Normal);
                result.ItemFSProtection = node.ItemFSProtection;

                if (XlinkTreeNode.IsXlinkNode(node))
                {
                    result.Xlink = XlinkTreeNode.GetXlink(node);
                    return result;
                }

                if (node is ChangedNode)
                {
                    result.Xlink = ((ChangedNode)node).Xlink;
                    return result;
                }

                return result;
            }
        }
    }
}
