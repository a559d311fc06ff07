/*
 * Carries, for one language, the base, source and destination trees and the source's and
 * destination's difference caches. The constructor sets every value once, and the private setters
 * keep them read-only to callers.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// The multi-file trees of one language and the differences of each side from the base.
    /// </summary>
    public class SemanticDiffInfoPair
    {
        public Language Language { get; private set; }
        public TreeNode BaseTree { get; private set; }
        public TreeNode SrcTree { get; private set; }
        public TreeNode DstTree { get; private set; }
        public DifferenceNodesCache SrcDiff { get; private set; }
        public DifferenceNodesCache DstDiff { get; private set; }

        /// <summary>
        /// Stores the arguments as given. It checks none of them for null and doesn't check that
        /// the caches match the trees.
        /// </summary>
        public SemanticDiffInfoPair(
            Language language,
            TreeNode baseTree,
            TreeNode srcTree,
            TreeNode dstTree,
            DifferenceNodesCache srcDiff,
            DifferenceNodesCache dstDiff)
        {
            Language = language;
            BaseTree = baseTree;
            SrcTree = srcTree;
            DstTree = dstTree;
            SrcDiff = srcDiff;
            DstDiff = dstDiff;
        }
    }
}
