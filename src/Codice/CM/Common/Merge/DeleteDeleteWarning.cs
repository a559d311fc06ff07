/*
 * Pairs a source-side and a destination-side deletion as a warning; unlike MergeConflict it holds
 * no resolution state and cannot be resolved.
 */
namespace Codice.CM.Common.Merge
{
    public class DeleteDeleteWarning
    {
        protected Difference mSrcDiff;
        protected Difference mDstDiff;

        public DeleteDeleteWarning(Difference srcDelete, Difference dstDelete)
        {
            mSrcDiff = srcDelete;
            mDstDiff = dstDelete;
        }

        public Difference SrcDelete { get { return mSrcDiff; } }
        public Difference DstDelete { get { return mDstDiff; } }
    }
}
