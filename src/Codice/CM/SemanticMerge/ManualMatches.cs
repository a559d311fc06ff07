/*
 * Stores the user's forced pairings: for each source node one matched destination node and that
 * destination's parent, and for each source node the set of destination nodes it must not be
 * paired with. Lookups return null or false when nothing was recorded.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// The pairs a user matched or unmatched by hand: a matched pair is taken before any other
    /// search, an unmatched pair is never taken.
    /// </summary>
    public class ManualMatches
    {
        public void AddMatch(TreeNode srcNode, TreeNode dstNode, TreeNode dstParentNode)
        {
            // Matching the same source or destination again overwrites the earlier entry instead
            // of adding a second one.
            mMatches[srcNode] = dstNode;
            mDstParents[dstNode] = dstParentNode;
        }

        public void AddUnmatch(TreeNode srcNode, TreeNode dstNode)
        {
            HashSet<TreeNode> unmatched;
            // A source's set is created on its first unmatch; repeating the same pair changes
            // nothing, since it is a set.
            if (!mUnmatches.TryGetValue(srcNode, out unmatched))
            {
                unmatched = new HashSet<TreeNode>();
                mUnmatches.Add(srcNode, unmatched);
            }

            unmatched.Add(dstNode);
        }

        public bool HasManualMatches()
        {
            // Only matches count here; unmatches alone leave this false.
            return mMatches.Count > 0;
        }

        public TreeNode GetManualMatchedNode(TreeNode srcNode)
        {
            TreeNode result;
            mMatches.TryGetValue(srcNode, out result);
            return result;
        }

        public TreeNode GetParentNode(TreeNode dstNode)
        {
            TreeNode result;
            mDstParents.TryGetValue(dstNode, out result);
            return result;
        }

        public bool IsManualUnmatchedNode(TreeNode srcNode, TreeNode dstNode)
        {
            HashSet<TreeNode> unmatched;
            if (!mUnmatches.TryGetValue(srcNode, out unmatched))
                return false;

            return unmatched.Contains(dstNode);
        }

        readonly Dictionary<TreeNode, TreeNode> mMatches = new Dictionary<TreeNode, TreeNode>();
        readonly Dictionary<TreeNode, TreeNode> mDstParents = new Dictionary<TreeNode, TreeNode>();
        readonly Dictionary<TreeNode, HashSet<TreeNode>> mUnmatches =
            new Dictionary<TreeNode, HashSet<TreeNode>>();
    }
}
