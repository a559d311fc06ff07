/*
 * Holds one pending merge link: a base changeset id, a source changeset id and a merge type, all
 * fixed at construction. It also holds an optional array of revision merges, supplied by the
 * second constructor or attached later through the setter. Equals and GetHashCode look only at the
 * two ids and the merge type, so links that differ only in their revision merges count as the same
 * key in hashed collections.
 */
using System;

namespace PlasticPipe5.Codice.CM.Common.Merge
{
    /// <summary>
    /// Represents a link to an unmerged branch (source changeset) that is already known.
    /// </summary>
    [Serializable]
    public class PendingMergeLink
    {
        readonly long mBaseChangesetId;
        readonly long mSourceChangesetId;
        readonly MergeType mMergeType;
        /// <summary>
        /// Left null by the three-argument constructor until a caller assigns RevisionMerges.
        /// </summary>
        MergeChange[] mRevisionMerges;

        public long BaseChangesetId { get { return mBaseChangesetId;} }

        public long SourceChangesetId { get { return mSourceChangesetId; } }

        public MergeType MergeType { get { return mMergeType;} }

        public MergeChange[] RevisionMerges { get { return mRevisionMerges; } set { mRevisionMerges = value; } }

        /// <summary>
        /// False for both a null array and an empty one.
        /// </summary>
        public bool HasRevisionMerges { get { return mRevisionMerges != null && mRevisionMerges.Length > 0; } }

        /// <summary>
        /// Create a pending merge link without revision changes collected yet.
        /// </summary>
        public PendingMergeLink(long baseCsetId, long sourceCsetId, MergeType mergeType)
        {
            mBaseChangesetId = baseCsetId;
            mSourceChangesetId = sourceCsetId;
            mMergeType = mergeType;
        }

        /// <summary>
        /// Create a merge link for a changeset with the revision changes.
        /// </summary>
        public PendingMergeLink(long baseCsetId, long sourceCsetId, MergeType mergeType, MergeChange[] revisionMerges)
           : this(baseCsetId, sourceCsetId, mergeType)
        {
            mRevisionMerges = revisionMerges;
        }

        public override bool Equals(object obj)
        {
            PendingMergeLink otherPendingMergeLink = obj as PendingMergeLink;

            if (otherPendingMergeLink == null)
                return false;

            // Revision merges are not compared, only the ids and the merge type.
            if (mBaseChangesetId != otherPendingMergeLink.BaseChangesetId)
                return false;

            if (mSourceChangesetId != otherPendingMergeLink.SourceChangesetId)
                return false;

            if (mMergeType != otherPendingMergeLink.MergeType)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Built from the same three fields that Equals checks, so equal links hash equally;
            // for example base 10, source 20 and a merge type whose value is 3 give the key
            // "10#20#3".
            string hashKey = String.Format(
                "{0}#{1}#{2}",
                mBaseChangesetId,
                mSourceChangesetId,
                (int)mMergeType);

            return hashKey.GetHashCode();
        }
    }
}
