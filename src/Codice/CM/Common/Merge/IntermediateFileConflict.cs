/*
 * Adds a result revision to FileConflict that stays null until SetResultRevision is called; one
 * constructor takes over the Src and Dst of an existing conflict.
 */
namespace Codice.CM.Common.Merge
{
    public class IntermediateFileConflict : FileConflict
    {
        public IntermediateFileConflict(FileConflict conflict)
            : base(conflict.Src, conflict.Dst)
        { }

        public IntermediateFileConflict(DiffChanged src, DiffChanged dst)
            : base(src, dst)
        { }

        public void SetResultRevision(RevisionInfo result)
        {
            mResultRevision = result;
        }

        public RevisionInfo ResultRevision { get { return mResultRevision; } }

        RevisionInfo mResultRevision;
    }
}
