using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Calculates the differences between two trees of the same file: the children are paired
    /// down the tree, then declarations moved to another parent are looked for.
    /// </summary>
    public static class DifferencesCalculator
    {
        public static DifferenceNodesCache Calculate(
            TreeNode srcTree,
            TreeNode dstTree,
            TextComparer.Settings textSettings,
            IFormatter formatter,
            ManualMatches manualMatches)
        {
            DifferenceNodesCache result = new DifferenceNodesCache();

            if (manualMatches == null)
                manualMatches = new ManualMatches();

            dstTree.Declaration.Id = srcTree.Declaration.Id;

            TextDiffNode diffNode = new TextDiffNode(
                manualMatches, new DeclarationModificationMeasurer());

            diffNode.Diff(srcTree, dstTree, textSettings, formatter, result);

            if (TreeNodeComparer.Modifies(srcTree, dstTree, textSettings, formatter))
                result.AddModified(dstTree, null, srcTree);

            MoveOutOfScopeSearcher moveSearcher = new MoveOutOfScopeSearcher(
                diffNode, result, manualMatches);
            moveSearcher.FindMovesOutOfScope(textSettings, formatter);

            return result;
        }
    }
}
