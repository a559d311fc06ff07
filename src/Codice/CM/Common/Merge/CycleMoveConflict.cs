/*
 * Pairs a source move and a destination move that conflict, settled by keeping either side; Src
 * and Dst return the stored differences as DiffMoved.
 */
namespace Codice.CM.Common.Merge
{
    public class CycleMoveConflict : KeepSrcDstResolutionConflict
    {
        public CycleMoveConflict(DiffMoved src, DiffMoved dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public DiffMoved Src { get { return mSrcDiff as DiffMoved; } }
        public DiffMoved Dst { get { return mDstDiff as DiffMoved; } }

        public override string GetUnlocalizedName()
        {
            return "CycleMove";
        }
    }
}
