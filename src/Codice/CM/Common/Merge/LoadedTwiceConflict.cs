/*
 * Pairs a source and a destination difference in a conflict settled by keeping either side;
 * besides its name it adds only Src and Dst accessors.
 */
namespace Codice.CM.Common.Merge
{
    public class LoadedTwiceConflict : KeepSrcDstResolutionConflict
    {
        public LoadedTwiceConflict(Difference src, Difference dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public override string GetUnlocalizedName()
        {
            return "LoadedTwice";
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
