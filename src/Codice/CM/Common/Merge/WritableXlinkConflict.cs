/*
 * Pairs source and destination xlink changes; unlike the keep-side conflicts it is resolved by
 * MarkAsResolved, leaving nothing to apply, or by SetResult with an xlink change to apply. Neither
 * sets an operation to undo.
 */
namespace Codice.CM.Common.Merge
{
    public class WritableXlinkConflict : DirectoryConflict, IXlinkConflict
    {
        public WritableXlinkConflict(DiffXlinkChanged src, DiffXlinkChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        /// <summary>
        /// A missing destination difference marks a copy merge.
        /// </summary>
        public bool IsCopyMerge { get { return mDstDiff == null; } }

        public DiffXlinkChanged Src { get { return mSrcDiff as DiffXlinkChanged; } }
        public DiffXlinkChanged Dst { get { return mDstDiff as DiffXlinkChanged; } }

        public override string GetUnlocalizedName()
        {
            return "WritableXlinkConflict";
        }

        public override bool ResolutionChangesMergeResult()
        {
            return false;
        }

        public void MarkAsResolved()
        {
            bIsResolved = true;
        }

        public void SetResult(DiffXlinkChanged opToApply)
        {
            mOpToApply = opToApply;
            bIsResolved = true;
        }
    }
}
