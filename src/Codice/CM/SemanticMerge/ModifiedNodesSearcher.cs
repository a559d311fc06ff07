/*
 * Pairs each source node with the same-identifier destination node that BestMatchingSearcher
 * picks, and treats the pair as one declaration whose contents changed. The destination node takes
 * the source Id, and a TextDiffNode compares the contents. A Modified entry is added when
 * TreeNodeComparer.Modifies reports a change, and a Renamed move when TreeNodeComparer.Renames
 * reports one. Matched nodes leave the source copy and the destination cache, and the getters
 * return what is left.
 */
using System.Collections.Generic;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class ModifiedNodesSearcher
    {
        private ManualMatches mManualMatches;
        private DeclarationModificationMeasurer mDeclarationModificationMeasurer;
        BestMatchingSearcher mBestMatchingSearcher;

        /// <summary>
        /// mSrcNode and mDstNode hold the parent nodes passed to FindModifiedNodes. Both serve as
        /// the parents of every difference recorded here.
        /// </summary>
        private TreeNode mSrcNode;
        private TreeNode mDstNode;

        private IList<TreeNode> mSrcNodes;
        private NameNodesCache mDstNodes;

        private IList<TreeNode> mSrcModifiedNodes;

        private DifferenceNodesCache mDiffCache;

        internal ModifiedNodesSearcher(
            ManualMatches manualMatches,
            DifferenceNodesCache diffCache,
            DeclarationModificationMeasurer declarationModificationMeasurer)
        {
            mManualMatches = manualMatches;
            mDiffCache = diffCache;
            mDeclarationModificationMeasurer = declarationModificationMeasurer;

            mBestMatchingSearcher = new BestMatchingSearcher(
                mManualMatches, declarationModificationMeasurer);
        }

        internal void FindModifiedNodes(
            IList<TreeNode> srcNodes,
            NameNodesCache dstNodes,
            TreeNode srcParentNode,
            TreeNode dstParentNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mSrcNode = srcParentNode;
            mDstNode = dstParentNode;
            mSrcNodes = new List<TreeNode>(srcNodes);
            mDstNodes = dstNodes;

            // An empty cache cannot match anything, so every source node then remains.
            if (!dstNodes.HasNodes())
                return;

            foreach (TreeNode srcNode in mSrcNodes)
            {
                // A null result leaves the source node in the list, where the next searcher can
                // still try it.
                TreeNode dstNode = GetDstModifiedNode(
                    srcNode, textSettings, formatter);

                if (dstNode != null)
                {
                    SaveModifiedNodeDifferences(
                        srcNode, dstNode, textSettings, formatter);

                    AddModifiedNode(srcNode);
                    RemoveFromDstNodes(dstNode);
                }
            }

            if (mSrcModifiedNodes == null)
                return;

            RemoveModifiedNodesFromSrcNodes();
        }

        /// <summary>
        /// Adds a Modified entry only when TreeNodeComparer.Modifies reports that the pair differs.
        /// If no destination parent was given, the parent is looked up among the added nodes in the
        /// cache and stored in mDstNode. Later nodes handled by the same searcher then reuse that
        /// stored parent.
        /// </summary>
        internal void AddNodeModified(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            if(!TreeNodeComparer.Modifies(srcNode, dstNode, textSettings, formatter))
                return;

            if (mDstNode == null)
                mDstNode = mDiffCache.GetAddedParentNode(dstNode);

            mDiffCache.AddModified(dstNode, mDstNode, srcNode);
        }

        internal IList<TreeNode> GetRemainingSrcNodes()
        {
            return mSrcNodes;
        }

        internal IList<TreeNode> GetRemainingDstNodes()
        {
            return mDstNodes.GetNodes();
        }

        void SaveModifiedNodeDifferences(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // The Id is copied first, so every entry recorded below already sees the destination
            // node carrying the source Id.
            dstNode.Declaration.Id = srcNode.Declaration.Id;
            GetNodeDifferences(srcNode, dstNode, textSettings, formatter);
            AddNodeModified(srcNode, dstNode, textSettings, formatter);

            if (!TreeNodeComparer.Renames(srcNode, dstNode))
                return;

            mDiffCache.AddMoved(
                MovedType.Renamed,
                dstNode,
                mDstNode,
                srcNode,
                mSrcNode);
        }

        TreeNode GetDstModifiedNode(
            TreeNode srcNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            // The full source list is passed in along with the destination nodes that share the
            // source identifier. Those candidates come from the cache, which shrinks as earlier
            // source nodes are matched.
            return mBestMatchingSearcher.GetBestMatchingSameNameNode(
                srcNode,
                mSrcNodes,
                mDstNodes.GetSameNameNodes(srcNode.Declaration.Identifier),
                textSettings,
                formatter);
        }

        void AddModifiedNode(TreeNode srcNode)
        {
            if (mSrcModifiedNodes == null)
                mSrcModifiedNodes = new List<TreeNode>();

            mSrcModifiedNodes.Add(srcNode);
        }

        void RemoveFromDstNodes(TreeNode dstNode)
        {
            mDstNodes.Remove(dstNode);
        }

        void RemoveModifiedNodesFromSrcNodes()
        {
            foreach (TreeNode srcNode in mSrcModifiedNodes)
            {
                mSrcNodes.Remove(srcNode);
            }
        }

        /// <summary>
        /// A new TextDiffNode per pair shares the manual matches and the measurer, and writes into
        /// the same difference cache.
        /// </summary>
        void GetNodeDifferences(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            TextDiffNode diffNode = new TextDiffNode(
                mManualMatches,
                mDeclarationModificationMeasurer);

            diffNode.Diff(srcNode, dstNode, textSettings, formatter, mDiffCache);
        }
    }
}
