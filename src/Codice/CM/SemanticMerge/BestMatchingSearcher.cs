using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Picks, among candidates of the same kind, the one most alike to a node. A candidate is
    /// taken only when it is alike enough and no other node of the same side fits it better.
    /// </summary>
    internal class BestMatchingSearcher
    {
        internal BestMatchingSearcher(
            ManualMatches manualMatches,
            DeclarationModificationMeasurer declarationModificationMeasurer)
        {
            mManualMatches = manualMatches;
            mMeasurer = declarationModificationMeasurer;
        }

        /// <summary>
        /// The destination nodes all share the source's identifier (null when there are none), so
        /// the only thing left is whether the kind and the content fit.
        /// </summary>
        internal TreeNode GetBestMatchingSameNameNode(
            TreeNode srcNode,
            IList<TreeNode> srcNodes,
            List<TreeNode> dstNameNodes,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            if (dstNameNodes == null || dstNameNodes.Count == 0)
                return null;

            if (dstNameNodes.Count == 1 && CountSameName(srcNode, srcNodes) == 1)
            {
                TreeNode single = dstNameNodes[0];

                if (!mManualMatches.IsManualUnmatchedNode(srcNode, single) &&
                    DeclarationComparer.EqualsType(srcNode.Declaration, single.Declaration))
                    return single;

                return null;
            }

            return GetBestMatchingNode(srcNode, srcNodes, dstNameNodes, formatter);
        }

        /// <summary>
        /// candidates are nodes of the other side; sameSideNodes are the node's own side, which
        /// compete with it for each candidate.
        /// </summary>
        internal TreeNode GetBestMatchingNode(
            TreeNode node,
            ICollection<TreeNode> sameSideNodes,
            ICollection<TreeNode> candidates,
            IFormatter formatter)
        {
            TreeNode best = null;
            double bestSimilarity = DeclarationModificationMeasurer.MIN_SIMILARITY;

            foreach (TreeNode candidate in candidates)
            {
                if (mManualMatches.IsManualUnmatchedNode(node, candidate) ||
                    mManualMatches.IsManualUnmatchedNode(candidate, node))
                    continue;

                if (!DeclarationComparer.EqualsType(node.Declaration, candidate.Declaration))
                    continue;

                double similarity = mMeasurer.GetSimilarity(
                    node.Declaration, candidate.Declaration, formatter);

                if (similarity < bestSimilarity)
                    continue;

                if (IsBetterMatchedByOther(node, candidate, similarity, sameSideNodes, formatter))
                    continue;

                best = candidate;
                bestSimilarity = similarity;
            }

            return best;
        }

        bool IsBetterMatchedByOther(
            TreeNode node,
            TreeNode candidate,
            double similarity,
            ICollection<TreeNode> sameSideNodes,
            IFormatter formatter)
        {
            if (sameSideNodes == null)
                return false;

            foreach (TreeNode other in sameSideNodes)
            {
                if (other == node)
                    continue;

                if (!DeclarationComparer.EqualsType(other.Declaration, candidate.Declaration))
                    continue;

                if (mMeasurer.GetSimilarity(
                        other.Declaration, candidate.Declaration, formatter) > similarity)
                    return true;
            }

            return false;
        }

        static int CountSameName(TreeNode srcNode, IList<TreeNode> srcNodes)
        {
            int result = 0;

            foreach (TreeNode node in srcNodes)
            {
                if (node.Declaration.Identifier == srcNode.Declaration.Identifier)
                    result++;
            }

            return result;
        }

        readonly ManualMatches mManualMatches;
        readonly DeclarationModificationMeasurer mMeasurer;
    }
}
