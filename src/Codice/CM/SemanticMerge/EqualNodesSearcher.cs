/*
 * Pairs source nodes with destination nodes that have the same identifier and that
 * TreeNodeComparer.EqualsNode accepts, skipping pairs marked as manually unmatched. For each pair,
 * the destination Ids are overwritten from the source, recursively over the children, and both
 * nodes are taken out of their sets. GetRemainingSrcNodes and GetRemainingDstNodes then return
 * only the unmatched leftovers, so FindEqualNodes must run before them.
 */
using System.Collections.Generic;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class EqualNodesSearcher
    {
        private ManualMatches mManualMatches;
        private NameNodesCache mDstNodes;
        private IList<TreeNode> mSrcNodes;
        /// <summary>
        /// Source nodes matched in the current pass. The list is created on the first match, so
        /// null means nothing matched.
        /// </summary>
        private IList<TreeNode> mSrcEqualNodes;

        internal EqualNodesSearcher(ManualMatches manualMatches)
        {
            mManualMatches = manualMatches;
        }

        internal void FindEqualNodes(
            IList<TreeNode> srcNodes,
            NameNodesCache dstNodes)
        {
            // Works on a copy so the caller's list stays untouched. Matched nodes are removed only
            // after the loop, because removing from a List inside its own foreach throws.
            mSrcNodes = new List<TreeNode>(srcNodes);
            mDstNodes = dstNodes;

            foreach (TreeNode srcNode in mSrcNodes)
            {
                TreeNode dstNode = GetDstEqualNode(srcNode);

                if (dstNode == null)
                    continue;

                SetDstIds(srcNode, dstNode);
                AddEqualNode(srcNode);
                // Taking the destination node out of the cache stops a later source node with the
                // same name from matching it again.
                RemoveFromDstNodes(dstNode);
            }

            if (mSrcEqualNodes == null)
                return;

            RemoveEqualNodesFromSrcNodes();
        }

        internal IList<TreeNode> GetRemainingSrcNodes()
        {
            return mSrcNodes;
        }

        internal NameNodesCache GetRemainingDstNodes()
        {
            return mDstNodes;
        }

        TreeNode GetDstEqualNode(TreeNode srcNode)
        {
            List<TreeNode> dstNameNodes = mDstNodes.
                GetSameNameNodes(srcNode.Declaration.Identifier);

            if (dstNameNodes == null)
                return null;

            foreach (TreeNode dstNode in dstNameNodes)
            {
                if (mManualMatches.IsManualUnmatchedNode(srcNode, dstNode))
                    continue;

                if (TreeNodeComparer.EqualsNode(srcNode, dstNode))
                    return dstNode;
            }

            return null;
        }

        /// <summary>
        /// Copies Ids down both trees pairwise by child index. The loop reads srcNode.Children[i]
        /// for every destination index, so the source must have at least as many children, in the
        /// same order.
        /// </summary>
        void SetDstIds(TreeNode srcNode, TreeNode dstNode)
        {
            dstNode.Declaration.Id = srcNode.Declaration.Id;

            if (!dstNode.HasChildren)
                return;

            for (int i = 0; i < dstNode.Children.Count; i++)
            {
                SetDstIds(srcNode.Children[i], dstNode.Children[i]);
            }
        }

        void AddEqualNode(TreeNode srcNode)
        {
            if (mSrcEqualNodes == null)
                mSrcEqualNodes = new List<TreeNode>();

            mSrcEqualNodes.Add(srcNode);
        }

        void RemoveFromDstNodes(TreeNode dstNode)
        {
            mDstNodes.Remove(dstNode);
        }

        void RemoveEqualNodesFromSrcNodes()
        {
            foreach (TreeNode srcNode in mSrcEqualNodes)
            {
                mSrcNodes.Remove(srcNode);
            }
        }
    }
}
