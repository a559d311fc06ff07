/*
 * KeepSource resolves by applying the source difference and undoing the destination one;
 * KeepDestination resolves with no operations, which DirectoryConflict reads as a destination
 * resolution.
 */
namespace Codice.CM.Common.Merge
{
    public abstract class KeepSrcDstResolutionConflict : DirectoryConflict, IKeepSrcDstResolution
    {
        public virtual void KeepSource()
        {
            bIsResolved = true;

            mOpToApply = mSrcDiff;
            mOpToUndo = mDstDiff;
        }

        public virtual void KeepDestination()
        {
            bIsResolved = true;

            mOpToApply = null;
            mOpToUndo = null;
        }
    }
}
