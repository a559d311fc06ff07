/*
 * Pairs source and destination xlink changes in a conflict settled by keeping either side; Src and
 * Dst cast back to DiffXlinkChanged.
 */
namespace Codice.CM.Common.Merge
{
    public class ReadonlyXlinkConflict : KeepSrcDstResolutionConflict, IXlinkConflict
    {
        public ReadonlyXlinkConflict(DiffXlinkChanged src, DiffXlinkChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public DiffXlinkChanged Src { get { return mSrcDiff as DiffXlinkChanged; } }
        public DiffXlinkChanged Dst { get { return mDstDiff as DiffXlinkChanged; } }

        public override string GetUnlocalizedName()
        {
            return "XlinkConflict";
        }

        /// <summary>
        /// Reports that resolving this conflict leaves the merge result unchanged, overriding the
        /// DirectoryConflict default of true.
        /// </summary>
        public override bool ResolutionChangesMergeResult()
        {
            return false;
        }
    }
}
