/*
 * Holds the data for one node of a merge difference: the current revision, path, parent item id,
 * status and file-system protection, plus the base revision and base protection used to tell what
 * changed. A content change is reported while a base revision is held. A protection change is
 * reported while the base protection differs from the current one. CleanContentChange and
 * CleanItemFsProtectionChange drop those base values so that the matching check turns false, and
 * subclasses decide how a path is extended.
 */
using System;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Merge
{
    [Serializable]
    public abstract class Difference
    {
        public enum DiffNodeStatus : byte
        {
            Added,
            Deleted,
            Moved,
            Changed,
            Unchanged,
            Modified
        }
 
        public RevisionInfo Base { get { return mBaseRev; } }
        public String Path { get { return mPath; } }
        public Int64 ParentItemId { get { return mParentItemId; } }
        public DiffNodeStatus Status { get { return mStatus; } }
        public RevisionInfo RevInfo { get { return mRevInfo; } }

        public abstract void AppendPath(String path);

        public virtual object ItemId
        {
            get
            {
                // Gives the boxed int -1 when no revision is set, so the getter still yields a
                // value for such nodes.
                if (mRevInfo == null)
                    return -1;

                return mRevInfo.ItemId;
            }
        }

        public virtual bool IsDirectory
        {
            // Needs a revision info to be set; DiffXlinkChanged, which has none, overrides this.
            get { return mRevInfo.Type == EnumRevisionType.enDirectory; }
        }

        public bool IsItemFSProtectionChanged
        {
            get
            {
                // Example: current 7 with base 5 gives true, while any current value with base -2,
                // the cleaned marker, gives false.
                if (mBaseItemFSProtection == CLEANED_BASE_ITEM_FS) 
                    return false;
                return mItemFSProtection != mBaseItemFSProtection;
            }
        }

        public virtual bool IsContentChanged
        {
            get
            {
                if (mBaseRev == null)
                    return false;

                return true;
            }
        }

        public bool OnlyChangedItemFsProtection
        {
            get
            {
                // True for a node whose protection differs from its base while no base revision is
                // held.
                return IsItemFSProtectionChanged && !IsContentChanged;
            }
        }

        public int ItemFSProtection
        {
            get { return mItemFSProtection; }
        }

        public int BaseItemFSProtection
        {
            get { return mBaseItemFSProtection; }
        }

        /*** Package internal Methods ***/
        internal void SetRevisionInfo(RevisionInfo revInfo)
        {
            mRevInfo = revInfo;
        }

        public void SetPath(String path)
        {
            this.mPath = path;
        }

        public void SetItemFSProtection(int itemFSProtection)
        {
            this.mItemFSProtection = itemFSProtection;
        }

        public void CleanItemFsProtectionChange()
        {
            mBaseItemFSProtection = CLEANED_BASE_ITEM_FS;
        }

        public virtual void CleanContentChange()
        {
            mBaseRev = null;
        }

        public void UpdatePath(string newPath)
        {
            mPath = newPath;
        }

        /// <summary>
        /// This value is stored as the base protection to mean there is no protection change to
        /// report. It is distinct from the -1 default of the current protection.
        /// </summary>
        protected const int CLEANED_BASE_ITEM_FS = -2;

        /*** Variables ***/
        protected int mItemFSProtection = -1;
        protected int mBaseItemFSProtection = CLEANED_BASE_ITEM_FS;
        
        protected String mPath;
        protected RevisionInfo mBaseRev;
        protected RevisionInfo mRevInfo;
        protected DiffNodeStatus mStatus;
        protected Int64 mParentItemId;

        /*** Constructors ***/

        protected Difference(
            RevisionInfo revInfo, 
            int itemFSProtection,
            String path, 
            Int64 parentItemId, 
            DiffNodeStatus status,
            RevisionInfo baseRevInfo,
            int baseItemFSProtection)
        {
            mRevInfo = revInfo;
            mItemFSProtection = itemFSProtection;
            mPath = path;
            mStatus = status;
            mBaseRev = baseRevInfo;
            mParentItemId = parentItemId;
            mBaseItemFSProtection = baseItemFSProtection;
        }
    }
}
