using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// The semantic differences between two revisions of a file (left is the source of the
    /// comparison, right the destination) and their trees.
    /// </summary>
    public class SemanticDiffInfo
    {
        public DifferenceNodesCache DiffResult { get; private set; }
        public TreeNode SrcTree { get; private set; }
        public TreeNode DstTree { get; private set; }

        public SemanticDiffInfo(DifferenceNodesCache diffResult, TreeNode srcTree, TreeNode dstTree)
        {
            DiffResult = diffResult;
            SrcTree = srcTree;
            DstTree = dstTree;
        }
    }
}
