/*
 * Copies a target tree, deciding node by node, with a NodeClassifier built from a parent tree,
 * whether each node is copied as a normal node, keeping xlink data, or replaced by a
 * ReferenceTreeNode. A reference node carries only the name, revision id, protection and revision
 * type. The copy is built iteratively with two stacks pushed and popped in step, so each result
 * node is always paired with the target node it came from. A node's children are copied only when
 * the classifier says they are needed.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

using Codice.CM.Server.PartialTrees;

namespace Codice.CM.Server
{
    public static class PartialTreesBuilder
    {
        public static TreeNode GetPartialTree(
            TreeNode parentTree,
            TreeNode targetTree)
        {
            if (targetTree == null)
                return null;

            NodeClassifier classifier = NodeClassifier.Build(parentTree);

            return BuildPartialTree(targetTree, classifier);
        }

        static TreeNode BuildPartialTree(
            TreeNode targetTree,
            NodeClassifier classifier)
        {
            Stack<TreeNode> stackTargetNodes = new Stack<TreeNode>();
            Stack<TreeNode> stackResultNodes = new Stack<TreeNode>();

            // The root goes through the same classification, so the whole result can be a single
            // reference node.
            TreeNode result = BuildResultNode(targetTree, classifier);

            if (!targetTree.HasChildren ||
                !classifier.AreChildrenNeeded(targetTree))
                return result;

            stackTargetNodes.Push(targetTree);
            stackResultNodes.Push(result);

            while (stackTargetNodes.Count > 0)
            {
                TreeNode processedTargetNode = stackTargetNodes.Pop();
                TreeNode processedResultNode = stackResultNodes.Pop();

                foreach (TreeNode targetChild in processedTargetNode.Children)
                {
                    TreeNode resultChild = BuildResultNode(
                        targetChild, classifier);

                    // Each child is attached to its result parent before its own subtree is
                    // handled, so siblings keep target order even though the stack visits subtrees
                    // last-pushed first.
                    processedResultNode.AddChildWithoutChecks(resultChild);

                    // A child whose children are not needed stays in the result as a leaf.
                    if (targetChild.HasChildren && 
                        classifier.AreChildrenNeeded(targetChild))
                    {
                        stackTargetNodes.Push(targetChild);
                        stackResultNodes.Push(resultChild);
                    }
                }
            }

            return result;
        }

        static TreeNode BuildResultNode(
            TreeNode node, NodeClassifier classifier)
        {
            if (classifier.IsReference(node))
                return BuildReferenceNode(node);

            return BuildNormalNode(node);
        }

        static TreeNode BuildNormalNode(TreeNode node)
        {
            TreeNode normalNode = new TreeNode(
                node.Name, node.RevInfo, node.ItemFSProtection);

            // Xlink nodes are rebuilt as an XlinkTreeNode that wraps the plain copy and carries
            // the same xlink.
            if (!XlinkTreeNode.IsXlinkNode(node))
                return normalNode;

            return new XlinkTreeNode(
                normalNode, XlinkTreeNode.GetXlink(node));
        }

        /// <summary>
        /// Dereferences node.RevInfo, so any node classified as a reference must have revision
        /// info.
        /// </summary>
        static TreeNode BuildReferenceNode(TreeNode node)
        {
            return new ReferenceTreeNode(
                node.Name, node.RevInfo.Id,
                node.ItemFSProtection, node.RevInfo.Type);
        }
    }
}
