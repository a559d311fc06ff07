/*
 * Base for all merge conflicts: holds the source and destination differences and defines identity
 * over them. Two conflicts are equal when they share runtime type, the status and item id of each
 * side, and the repository id; GetCode joins the same parts into a string, so GetHashCode agrees
 * with Equals. A missing side reads as item id -1 and an empty status, and the repository id comes
 * from the first side that has revision info.
 */
using System;

namespace Codice.CM.Common.Merge
{
    public abstract class MergeConflict
    {
        protected Difference mSrcDiff;
        protected Difference mDstDiff;

        public Difference DstDiff { get { return mDstDiff; } }

        public Difference SrcDiff { get { return mSrcDiff; } }

        /// <summary>
        /// A missing source yields the boxed int -1.
        /// </summary>
        public virtual object GetSrcItemId()
        {
            if (mSrcDiff == null)
                return -1;

            return mSrcDiff.ItemId;
        }

        public virtual string GetSrcStatusString()
        {
            return mSrcDiff == null ?
                string.Empty : mSrcDiff.Status.ToString();
        }

        public virtual object GetDstItemId()
        {
            if (mDstDiff == null)
                return -1;

            return mDstDiff.ItemId;
        }

        public virtual string GetDstStatusString()
        {
            return mDstDiff == null ?
                string.Empty : mDstDiff.Status.ToString();
        }

        /// <summary>
        /// Source revision info wins over destination; RepId.Invalid when neither side has any.
        /// </summary>
        public virtual RepId GetRepId()
        {
            if (mSrcDiff != null && mSrcDiff.RevInfo != null)
                return mSrcDiff.RevInfo.RepId;

            if (mDstDiff != null && mDstDiff.RevInfo != null)
                return mDstDiff.RevInfo.RepId;

            return RepId.Invalid;
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null)
                return false;

            // The exact runtime type must match, so a MoveSourceDeleteConflict never equals a
            // MoveDeleteConflict built from the same differences.
            if (obj.GetType() != GetType())
                return false;

            MergeConflict mergeConflict = (MergeConflict)obj;

            // Each side matches when both are null, or both are present with equal status and item
            // id.
            if (mSrcDiff == null)
            {
                if (mergeConflict.SrcDiff != null)
                    return false;
            }
            else
            {
                if (mergeConflict.SrcDiff == null)
                    return false;

                if (mSrcDiff.Status != mergeConflict.mSrcDiff.Status)
                    return false;

                if (!GetSrcItemId().Equals(mergeConflict.GetSrcItemId()))
                    return false;
            }

            if (mDstDiff == null)
            {
                if (mergeConflict.DstDiff != null)
                    return false;
            }
            else
            {
                if (mergeConflict.DstDiff == null)
                    return false;

                if (mDstDiff.Status != mergeConflict.mDstDiff.Status)
                    return false;

                if (!GetDstItemId().Equals(mergeConflict.GetDstItemId()))
                    return false;
            }

            if (!GetRepId().Equals(mergeConflict.GetRepId()))
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            string src = GetCode();
            return src.GetHashCode();
        }

        /// <summary>
        /// Example: a conflict with no source gives "&lt;type name&gt;#@#-1#@&lt;dst
        /// status&gt;#&lt;dst id&gt;#&lt;rep id&gt;".
        /// </summary>
        public string GetCode()
        {
            return string.Format(
                "{0}#@{1}#{2}#@{3}#{4}#{5}",
                GetType(),
                GetSrcStatusString(),
                GetSrcItemId(),
                GetDstStatusString(),
                GetDstItemId(),
                GetRepId());
        }
    }
}
