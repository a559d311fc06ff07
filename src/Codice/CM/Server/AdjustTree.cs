/*
 * Trims a tree to what the given TreeOptions ask for, building new nodes rather than editing the
 * input. Without the Recursive flag, only the root and its direct children are kept. With
 * OnlyDirectories, only directory nodes are copied, breadth-first. Both reductions use
 * CloneNodeWithoutChildren, so xlink nodes stay xlink nodes in the result. The timing of each call
 * is measured, and slow runs are logged to the UpdatePerf logger.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    internal static class AdjustTree
    {
        internal static TreeNode ForOptions(TreeNode tree, TreeOptions options)
        {
            if (tree == null)
                return tree;

            int t0 = Environment.TickCount;
            try
            {
                TreeNode result = tree;

                // Order matters: the non-recursive cut runs first, so with both flags set the
                // directory filter only walks the root and its direct children.
                if ((options & TreeOptions.Recursive) != TreeOptions.Recursive)
                    result = ReduceToNonRecursiveTree(result);

                if ((options & TreeOptions.OnlyDirectories) == TreeOptions.OnlyDirectories)
                    result = ReduceToDirectoriesTree(result);

                return result;
            }
            finally
            {
                int tMs = Environment.TickCount - t0;
                // Only runs of 100 ms or more are logged, which keeps fast calls out of the
                // performance log.
                if (tMs >= 100)
                    mUpdatePerf.Info(
                        string.Format("AdjustTree in {0} ms", tMs));
            }
        }

        static TreeNode ReduceToDirectoriesTree(TreeNode tree)
        {
            // A root that is not a directory yields null, so ForOptions can return null when
            // OnlyDirectories is set.
            if (!tree.IsDirectory())
                return null;

            if (!tree.HasChildren)
                return tree;

            TreeNode result = CloneNodeWithoutChildren(tree);
            // Each queue entry pairs an original directory with its clone, so copied children are
            // attached to the right parent. Only directories that have children are queued.
            Queue<NodePair> nodesToAdjust = new Queue<NodePair>();
            nodesToAdjust.Enqueue(new NodePair(tree, result));

            while (nodesToAdjust.Count > 0)
            {
                var currentPair = nodesToAdjust.Dequeue();

                foreach (TreeNode child in currentPair.OriginalNode.Children)
                {
                    if (!child.IsDirectory())
                        continue;

                    TreeNode resultChild = CloneNodeWithoutChildren(child);
                    currentPair.ResultNode.AddChildWithoutChecks(resultChild);

                    if (child.HasChildren)
                        nodesToAdjust.Enqueue(new NodePair(child, resultChild));
                }
            }

            return result;
        }

        static TreeNode ReduceToNonRecursiveTree(TreeNode tree)
        {
            if (!tree.HasChildren)
                return tree;

            TreeNode result = CloneNodeWithoutChildren(tree);

            foreach (TreeNode child in tree.Children)
            {
                // Children without children are added by reference rather than cloned. Children
                // with subtrees are replaced by childless clones, so depth stops at one level.
                TreeNode resultChild = child;

                if (child.HasChildren)
                    resultChild = CloneNodeWithoutChildren(child);

                result.AddChildWithoutChecks(resultChild);
            }

            return result;
        }

        static TreeNode CloneNodeWithoutChildren(TreeNode node)
        {
            // Xlink nodes are rebuilt as XlinkTreeNode with their xlink data. Other nodes are
            // rebuilt from their name, revision info and filesystem protection only.
            if (XlinkTreeNode.IsXlinkNode(node))
                return new XlinkTreeNode(XlinkTreeNode.GetXlink(node),
                    node.RevInfo, node.ItemFSProtection);

            return new TreeNode(node.Name, node.RevInfo, node.ItemFSProtection);
        }

        static readonly Codice.LogWrapper.ILog mUpdatePerf =
            Codice.LogWrapper.LogManager.GetLogger("UpdatePerf");

        struct NodePair
        {
            internal readonly TreeNode OriginalNode;
            internal readonly TreeNode ResultNode;

            internal NodePair(TreeNode originalNode, TreeNode resultNode)
            {
                OriginalNode = originalNode;
                ResultNode = resultNode;
            }
        }
    }
}
