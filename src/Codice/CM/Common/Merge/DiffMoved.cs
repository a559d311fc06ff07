/*
 * Records the move of one item as a Difference whose status is Moved. The destination is kept in
 * the base class fields (path, parent id and revision info), which the Dst properties read, while
 * the source lives in the fields added here. The base revision is null and the base protection is
 * the cleaned sentinel, so a move on its own reports no content or protection change.
 */
using System;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Merge
{
    [Serializable]
    public class DiffMoved : Difference
    {
        public RevisionInfo SrcRevInfo { get { return mSrcRevInfo; } }
        public RevisionInfo DstRevInfo { get { return mRevInfo; } }

        public String SrcPath { get { return mSrcPath; } }
        public Int64 SrcParentItemId { get { return mSrcParentItemId; } }
        public String DstPath { get { return mPath; } }
        public Int64 DstParentItemId { get { return mParentItemId; } }

        public void SetSourcePath(string path)
        {
            // Only the source end changes here; the destination path stays as it is.
            mSrcPath = path;
        }

        /// <summary>
        /// Both ends of the move get the same prefix, so the source and destination stay relative
        /// to the same root.
        /// </summary>
        public override void AppendPath(string path)
        {
            mSrcPath = path + mSrcPath;
            mPath = path + mPath;
        }

        /*** Variables ***/
        string mSrcPath;
        RevisionInfo mSrcRevInfo;
        Int64 mSrcParentItemId;

        /*** Constructors ***/

        public DiffMoved(RevisionInfo revInfo, 
            int itemFSProtection,
            String srcPath, Int64 srcParentItemId,
            String dstPath, Int64 dstParentItemId)
            :
            this(revInfo, revInfo, itemFSProtection, srcPath, srcParentItemId, dstPath, dstParentItemId)
        {
        }

        /// <summary>
        /// The shorter constructor calls this one with the same revision as both source and
        /// destination.
        /// </summary>
        public DiffMoved(RevisionInfo srcRevInfo, RevisionInfo dstRevInfo, 
            int itemFSProtection, 
            String srcPath, Int64 srcParentItemId,
            String dstPath, Int64 dstParentItemId)
            :
            base(dstRevInfo, itemFSProtection, dstPath, dstParentItemId, DiffNodeStatus.Moved, null, CLEANED_BASE_ITEM_FS)
        {
            mSrcPath = srcPath;
            mSrcParentItemId = srcParentItemId;
            mSrcRevInfo = srcRevInfo;
        }
    }
}
