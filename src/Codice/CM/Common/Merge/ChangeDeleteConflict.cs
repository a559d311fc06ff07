/*
 * Pairs a source and a destination difference where one side may be a deletion, settled by keeping
 * either side through KeepSrcDstResolutionConflict.
 */
namespace Codice.CM.Common.Merge
{
    public class ChangeDeleteConflict : KeepSrcDstResolutionConflict
    {
        public ChangeDeleteConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// True whenever the source difference is not a deletion; false when the source side is the
        /// deleted one.
        /// </summary>
        public bool IsChangeDelete
        {
            get
            {
                return mSrcDiff.Status != Difference.DiffNodeStatus.Deleted;
            }
        }

        public override string GetUnlocalizedName()
        {
            return "ChangeDelete";
        }

        public Difference Src
        {
            get
            {
                return mSrcDiff;
            }
        }

        public Difference Dst
        {
            get
            {
                return mDstDiff;
            }
        }
    }
}
