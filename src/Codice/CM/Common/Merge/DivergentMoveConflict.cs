/*
 * Pairs a source move and a destination move, settled by keeping either side; apart from the name
 * it reports, it matches CycleMoveConflict.
 */
namespace Codice.CM.Common.Merge
{
    public class DivergentMoveConflict : KeepSrcDstResolutionConflict
    {
        public DivergentMoveConflict(DiffMoved src, DiffMoved dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public DiffMoved Src { get { return mSrcDiff as DiffMoved; } }
        public DiffMoved Dst { get { return mDstDiff as DiffMoved; } }

        public override string GetUnlocalizedName()
        {
            return "DivergentMove";
        }
    }
}
