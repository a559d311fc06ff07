/*
 * Pairs a source and a destination difference settled by keeping either side or renaming the
 * destination; IsMovedEvilTwin is true when the source side is a move.
 */
namespace Codice.CM.Common.Merge
{
    public class EvilTwinConflict : RenameResolutionConflict
    {
        public EvilTwinConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public bool IsMovedEvilTwin { get { return mSrcDiff is DiffMoved; } }

        public override string GetUnlocalizedName()
        {
            return "EvilTwin";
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
