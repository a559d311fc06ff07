/*
 * Pairs source and destination differences for a file-level conflict and can link a composed
 * FileConflict. Base takes the base revision from the source difference, falls back to the
 * destination, and is null only when both are missing.
 */
namespace Codice.CM.Common.Merge
{
    public class FileConflict : MergeConflict
    {
        public FileConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public Difference Src { get { return mSrcDiff; } }
        public Difference Dst { get { return mDstDiff; } }

        public RevisionInfo Base
        {
            get
            {
                if (mSrcDiff != null)
                    return mSrcDiff.Base;

                if (mDstDiff != null)
                    return mDstDiff.Base;

                return null;
            }
        }

        /// <summary>
        /// Requires a destination difference; the revision info is set on that Difference object
        /// itself.
        /// </summary>
        public void SetDestinationRevisionInfo(RevisionInfo revInfo)
        {
            mDstDiff.SetRevisionInfo(revInfo);
        }

        public void SetComposedConflict(FileConflict conflict)
        {
            mComposed = conflict;
        }

        public FileConflict Composed { get { return mComposed; } }

        FileConflict mComposed;
    }
}
