/*
 * Pairs source and destination differences where one side is a move, settled by keeping either
 * side; IsMoveDelete is true when the source difference is the DiffMoved.
 */
namespace Codice.CM.Common.Merge
{
    public class MoveDeleteConflict : KeepSrcDstResolutionConflict
    {
        public MoveDeleteConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public bool IsMoveDelete { get { return mSrcDiff is DiffMoved; } }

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

        public override string GetUnlocalizedName()
        {
            return "MoveDelete";
        }
    }
}
