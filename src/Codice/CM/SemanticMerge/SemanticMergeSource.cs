using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// The three trees of a semantic merge and the parser that read them.
    /// </summary>
    public class SemanticMergeSource
    {
        public IParser Parser { get; private set; }
        public TreeNode BaseTree { get; private set; }
        public TreeNode SrcTree { get; private set; }
        public TreeNode DstTree { get; private set; }

        public SemanticMergeSource(IParser parser)
        {
            Parser = parser;
        }

        public void Initialize(TreeNode dstTree, TreeNode baseTree, TreeNode srcTree)
        {
            DstTree = dstTree;
            BaseTree = baseTree;
            SrcTree = srcTree;
        }
    }
}
