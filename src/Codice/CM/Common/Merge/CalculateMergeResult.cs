/*
 * Groups a merge result with the source, destination and ancestor trees it relates to, as plain
 * public fields.
 */
namespace Codice.CM.Common.Merge
{
    public class CalculateMergeResult
    {
        public MergeResult Result;
        public Tree.TreeNode SrcTree;
        public Tree.TreeNode DstTree;
        public Tree.TreeNode AncestorTree;
    }
}
