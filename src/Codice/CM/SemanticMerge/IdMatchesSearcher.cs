/*
 * Pairs source and destination nodes that carry the same Declaration.Id and records how each pair
 * differs in the shared DifferenceNodesCache. Both nodes of a pair are removed from their sets, so
 * only unmatched nodes remain for later steps. IdDiffNode compares each pair's contents. The pair
 * itself is then recorded as modified and, when its name changed, as a Renamed move under the two
 * parent nodes passed to FindIdMatches. File-level pairs get only the content comparison.
 */
using System.Collections.Generic;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class IdMatchesSearcher
    {
        private IList<TreeNode> mSrcNodes;
        private IdNodesCache mDstNodes;

        private TreeNode mSrcParentNode;
        private TreeNode mDstParentNode;

        /// <summary>
        /// Created on the first match. It stays null when no Id matched, which lets FindIdMatches
        /// skip the removal pass.
        /// </summary>
        private IList<TreeNode> mSrcIdMatches;

        private DifferenceNodesCache mDiffCache;
        
        internal IdMatchesSearcher(DifferenceNodesCache diffCache)
        {
            mDiffCache = diffCache;
        }

        internal void FindIdMatches(
            IList<TreeNode> srcNodes,
            IdNodesCache dstNodes,
            TreeNode srcParentNode,
            TreeNode dstParentNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mSrcParentNode = srcParentNode;
            mDstParentNode = dstParentNode;
            mSrcNodes = new List<TreeNode>(srcNodes);
            mDstNodes = dstNodes;

            // An empty destination set cannot match anything. The copied source list is then left
            // whole, so GetRemainingSrcNodes returns every source node.
            if (!mDstNodes.HasNodes())
                return;

            foreach (TreeNode srcNode in mSrcNodes)
            {
                TreeNode dstNode = mDstNodes.GetSameIdNode(
                    srcNode.Declaration.Id);

                if (dstNode == null)
                    continue;

                AddIdMatched(srcNode);
                // Differences are saved before the destination node leaves the cache, while it is
                // still part of the destination set.
                SaveIdMatchedNodeDifferences(srcNode, dstNode,
                    textSettings, formatter);
                RemoveFromDstNodes(dstNode);
            }

            if (mSrcIdMatches == null)
                return;

            RemoveIdMatchesFromSrcNodes();
        }

        internal IList<TreeNode> GetRemainingSrcNodes()
        {
            return mSrcNodes;
        }

        internal IList<TreeNode> GetRemainingDstNodes()
        {
            return mDstNodes.GetNodes();
        }

        void AddIdMatched(TreeNode srcNode)
        {
            if (mSrcIdMatches == null)
                mSrcIdMatches = new List<TreeNode>();

            mSrcIdMatches.Add(srcNode);
        }

        void RemoveFromDstNodes(TreeNode dstNode)
        {
            mDstNodes.Remove(dstNode);
        }

        void RemoveIdMatchesFromSrcNodes()
        {
            foreach (TreeNode srcNode in mSrcIdMatches)
            {
                mSrcNodes.Remove(srcNode);
            }
        }

        void SaveIdMatchedNodeDifferences(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            GetNodeDifferences(srcNode, dstNode, textSettings, formatter, mDiffCache);

            // A FileDeclaration pair is never recorded as modified or renamed itself. Only the
            // differences gathered by IdDiffNode are kept for it.
            if (srcNode.Declaration is FileDeclaration)
                return;

            if (TreeNodeComparer.Modifies(srcNode, dstNode, textSettings, formatter))
            {
                mDiffCache.AddModified(dstNode, mDstParentNode, srcNode);
            }

            if (!TreeNodeComparer.Renames(srcNode, dstNode))
                return;

            mDiffCache.AddMoved(
                MovedType.Renamed,
                dstNode,
                mDstParentNode,
                srcNode,
                mSrcParentNode);
        }

        /// <summary>
        /// A fresh IdDiffNode is used for each pair and writes its findings into the shared cache
        /// passed in.
        /// </summary>
        static void GetNodeDifferences(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter,
            DifferenceNodesCache diffCache)
        {
            IdDiffNode diffNode = new IdDiffNode();

            diffNode.Diff(srcNode, dstNode, textSettings, formatter, diffCache);
        }
    }
}
