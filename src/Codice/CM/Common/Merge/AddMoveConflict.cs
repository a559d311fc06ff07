/*
 * Represents a directory conflict between a source and a destination difference that can be
 * settled by keeping either side or by renaming the destination, both inherited from
 * RenameResolutionConflict.
 */
namespace Codice.CM.Common.Merge
{
    public class AddMoveConflict : RenameResolutionConflict
    {
        public AddMoveConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// True only when the destination difference is a move.
        /// </summary>
        public bool IsAddMove { get { return mDstDiff is DiffMoved; } }

        public override string GetUnlocalizedName()
        {
            return "AddMove";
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
