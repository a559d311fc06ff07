/*
 * Records a changed Xlink entry, keeping the current and the base Xlink beside the data held by
 * Difference. The base class gets neither a revision nor a base revision, so the overrides read
 * the Xlink fields instead. The item id comes from the Xlink GUID, a content change means a base
 * Xlink is present, and the entry always counts as a directory.
 */
using System;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Merge
{
    [Serializable]
    public class DiffXlinkChanged : DiffChanged
    {
        /*** User Properties ***/
        public Xlink Xlink
        {
            get { return this.mXlink; }
            set { this.mXlink = value; }
        }

        public Xlink BaseXlink
        {
            get { return this.mBaseXlink; }
            set { this.mBaseXlink = value; }
        }

        public override bool IsContentChanged
        {
            get
            {
                // Content change is tracked by the base Xlink and not by the base revision, which
                // this class always passes to the base as null.
                if (mBaseXlink == null)
                    return false;

                return true;
            }
        }

        public override bool IsDirectory
        {
            get { return true; }
        }

        public override object ItemId
        {
            get
            {
                // With no Xlink the getter returns the boxed int -1, the same fallback the base
                // class uses for a missing revision.
                if (mXlink == null)
                    return -1;

                return mXlink.GUID;
            }
        }

        /// <summary>
        /// Clearing the base Xlink is what turns IsContentChanged false here, because the base
        /// revision is already null.
        /// </summary>
        public override void CleanContentChange()
        {
            mBaseXlink = null;
        }

        /*** Constructors ***/
        public DiffXlinkChanged(
            Xlink xlink,
            int itemFSProtection,
            String path,
            Int64 parentItemId,
            DiffNodeStatus status)
            :
            this(xlink, itemFSProtection, path, parentItemId, status, null, CLEANED_BASE_ITEM_FS)
        {
        }

        public DiffXlinkChanged(
            Xlink xlink,
            int itemFSProtection,
            String path,
            Int64 parentItemId, 
            DiffNodeStatus status,
            Xlink baseXlink,
            int baseItemFSProtection)
            :
            base(null, itemFSProtection, path, parentItemId, status, null, baseItemFSProtection)
        {
            mXlink = xlink;
            mBaseXlink = baseXlink;
        }

        /*** Variables ***/
        Xlink mBaseXlink;
        Xlink mXlink;
    }
}
