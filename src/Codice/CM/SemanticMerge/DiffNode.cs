using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Compares the children of a matched pair of nodes and records what differs in the cache.
    /// The children are paired in steps, each step working on what the previous left: manual
    /// matches, equal Ids, equal nodes, same-name modified nodes and renamed nodes. What is left
    /// is deleted (source) or added (destination). Each matched pair is compared the same way
    /// down the tree.
    /// </summary>
    internal abstract class DiffNode
    {
        protected DiffNode(
            ManualMatches manualMatches,
            DeclarationModificationMeasurer declarationModificationMeasurer)
        {
            mManualMatches = manualMatches ?? new ManualMatches();
            mDeclarationModificationMeasurer = declarationModificationMeasurer ??
                new DeclarationModificationMeasurer();
            mBestMatchingSearcher = new BestMatchingSearcher(
                mManualMatches, mDeclarationModificationMeasurer);
        }

        internal void Diff(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter,
            DifferenceNodesCache diffCache)
        {
            mDiffCache = diffCache;
            Diff(srcNode, dstNode, textSettings, formatter);
        }

        internal void Diff(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            IList<TreeNode> srcNodes = srcNode.HasChildren ?
                srcNode.Children : new List<TreeNode>();
            IList<TreeNode> dstNodes = dstNode.HasChildren ?
                dstNode.Children : new List<TreeNode>();

            if (srcNodes.Count == 0 && dstNodes.Count == 0)
                return;

            ManualMatchesSearcher manualSearcher = new ManualMatchesSearcher(
                mManualMatches, mDiffCache, mDeclarationModificationMeasurer);
            manualSearcher.FindManualMatches(
                srcNodes, dstNodes, srcNode, dstNode, textSettings, formatter);

            IdMatchesSearcher idSearcher = new IdMatchesSearcher(mDiffCache);
            idSearcher.FindIdMatches(
                manualSearcher.GetRemainingSrcNodes(),
                new IdNodesCache(manualSearcher.GetRemainingDstNodes()),
                srcNode, dstNode, textSettings, formatter);

            EqualNodesSearcher equalSearcher = new EqualNodesSearcher(mManualMatches);
            equalSearcher.FindEqualNodes(
                idSearcher.GetRemainingSrcNodes(),
                new NameNodesCache(idSearcher.GetRemainingDstNodes()));

            ModifiedNodesSearcher modifiedSearcher = new ModifiedNodesSearcher(
                mManualMatches, mDiffCache, mDeclarationModificationMeasurer);
            modifiedSearcher.FindModifiedNodes(
                equalSearcher.GetRemainingSrcNodes(),
                equalSearcher.GetRemainingDstNodes(),
                srcNode, dstNode, textSettings, formatter);

            OnlyRenamedNodesSearcher renamedSearcher = new OnlyRenamedNodesSearcher(
                mManualMatches, mDiffCache);
            renamedSearcher.FindRenamedNodes(
                modifiedSearcher.GetRemainingSrcNodes(),
                new NameNodesCache(modifiedSearcher.GetRemainingDstNodes()),
                srcNode, dstNode, textSettings, formatter);

            foreach (TreeNode deleted in renamedSearcher.GetRemainingSrcNodes())
                mDiffCache.AddDeleted(deleted, srcNode);

            foreach (TreeNode added in renamedSearcher.GetRemainingDstNodes().GetNodes())
                mDiffCache.AddAdded(added, dstNode);
        }

        /// <summary>
        /// The deleted candidate most alike to the added node, or null when none is alike
        /// enough or another added node fits it better.
        /// </summary>
        internal TreeNode GetMatchingNode(
            TreeNode addedNode,
            List<TreeNode> possibleNodes,
            List<TreeNode> addedList,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            return mBestMatchingSearcher.GetBestMatchingNode(
                addedNode, addedList, possibleNodes, formatter);
        }

        protected DifferenceNodesCache mDiffCache;

        readonly ManualMatches mManualMatches;
        readonly DeclarationModificationMeasurer mDeclarationModificationMeasurer;
        readonly BestMatchingSearcher mBestMatchingSearcher;
    }
}
