/*
 * Applies matches set by hand: each source node that ManualMatches pairs with a destination node
 * is diffed against it, even when names or parents differ. The destination node takes the source
 * Id, and its contents are compared with a TextDiffNode. The pair is then recorded in the shared
 * DifferenceNodesCache as modified, renamed or moved to another parent. Matched nodes are removed
 * from copies of both input lists, and the getters return those copies afterwards.
 */
using System.Collections.Generic;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class ManualMatchesSearcher
    {
        private ManualMatches mManualMatches;

        private IList<TreeNode> mSrcNodes;
        private IList<TreeNode> mDstNodes;

        private TreeNode mSrcParentNode;
        private TreeNode mDstParentNode;

        private IList<TreeNode> mSrcManualMatches;

        private DifferenceNodesCache mDiffCache;

        private DeclarationModificationMeasurer mDeclarationModificationMeasurer;

        internal ManualMatchesSearcher(
            ManualMatches manualMatches,
            DifferenceNodesCache diffCache,
            DeclarationModificationMeasurer declarationModificationMeasurer)
        {
            mManualMatches = manualMatches;
            mDiffCache = diffCache;
            mDeclarationModificationMeasurer = declarationModificationMeasurer;
        }

        internal void FindManualMatches(
            IList<TreeNode> srcNodes,
            IList<TreeNode> dstNodes,
            TreeNode srcParentNode,
            TreeNode dstParentNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mSrcParentNode = srcParentNode;
            mDstParentNode = dstParentNode;
            mSrcNodes = new List<TreeNode>(srcNodes);
            // Both lists are copied before the early return below. The getters therefore return
            // full copies even when no manual matches exist and all matching is skipped.
            mDstNodes = new List<TreeNode>(dstNodes);

            if (!mManualMatches.HasManualMatches())
                return;

            foreach (TreeNode srcNode in mSrcNodes)
            {
                TreeNode dstNode = GetDstManualMatchedNode(srcNode);

                if (dstNode == null)
                    continue;

                // Giving the destination the source Id ties the pair together for any Id-based
                // comparison made on these nodes later.
                dstNode.Declaration.Id = srcNode.Declaration.Id;
                    
                AddManualMatched(srcNode);
                SaveManualMatchedNodeDifferences(
                    srcNode, dstNode, textSettings, formatter);
                RemoveFromDstNodes(dstNode);
            }

            if (mSrcManualMatches == null)
                return;

            RemoveManualMatchesFromSrcNodes();
        }

        internal IList<TreeNode> GetRemainingSrcNodes()
        {
            return mSrcNodes;
        }

        internal IList<TreeNode> GetRemainingDstNodes()
        {
            return mDstNodes;
        }

        TreeNode GetDstManualMatchedNode(TreeNode srcNode)
        {
            return mManualMatches.GetManualMatchedNode(srcNode);
        }

        void AddManualMatched(TreeNode srcNode)
        {
            if (mSrcManualMatches == null)
                mSrcManualMatches = new List<TreeNode>();

            mSrcManualMatches.Add(srcNode);
        }

        void RemoveFromDstNodes(TreeNode dstNode)
        {
            mDstNodes.Remove(dstNode);
        }

        void RemoveManualMatchesFromSrcNodes()
        {
            foreach (TreeNode srcNode in mSrcManualMatches)
            {
                mSrcNodes.Remove(srcNode);
            }
        }

        void SaveManualMatchedNodeDifferences(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            GetNodeDifferences(srcNode, dstNode, textSettings, formatter);
            
            // The destination parent comes from the manual matches rather than from
            // mDstParentNode, because a hand-made match can join nodes that sit under different
            // parents.
            TreeNode dstParentNode = mManualMatches.GetParentNode(dstNode);

            if (TreeNodeComparer.Modifies(srcNode, dstNode, textSettings, formatter))
            {
                mDiffCache.AddModified(dstNode, dstParentNode, srcNode);
            }

            // A rename is recorded on its own and ends the method. A pair that was both renamed
            // and placed under another parent is therefore stored only as Renamed.
            if (TreeNodeComparer.Renames(srcNode, dstNode))
            {
                mDiffCache.AddMoved(
                    MovedType.Renamed,
                    dstNode,
                    dstParentNode,
                    srcNode,
                    mSrcParentNode);
                return;
            }
                    
            // Parents are compared by Id. When the parent found for dstNode has the same Id as
            // mDstParentNode, the node stayed where it was and no ParentChanged move is added. For
            // example, a method matched by hand into another class, with no rename, gets a
            // ParentChanged entry when that class's Id differs.
            if (mDstParentNode.Declaration.Id == dstParentNode.Declaration.Id)
                return;

            mDiffCache.AddMoved(
                MovedType.ParentChanged,
                dstNode,
                dstParentNode,
                srcNode,
                mSrcParentNode);
        }

        /// <summary>
        /// Builds a TextDiffNode with the manual matches and the measurer, so nested nodes of this
        /// pair are compared with the same settings as the rest of the merge.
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
