using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// A declaration that one contributor deleted from a file or added to one, so it may have
    /// moved between files. It remembers the item and revisions of its file, and the conflict
    /// (or the one-sided difference) the file comes from.
    /// </summary>
    public class CandidateDeclaration
    {
        public TreeNode Node;
        public bool IsSrc;
        public long ItemId;
        public string Extension;
        public RevisionInfo BaseRev;
        public RevisionInfo SrcRev;
        public RevisionInfo DstRev;
        public MergeConflict Conflict;
        public Difference Difference;
    }
}
