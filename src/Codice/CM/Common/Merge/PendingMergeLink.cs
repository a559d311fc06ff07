/*
 * Holds a merge link as base and source changeset ids, a merge type and optional revision merges,
 * and turns arrays of links into one semicolon-separated string. Equality and hashing use only the
 * two ids and the type. The serializer writes a format that includes the base changeset for the
 * two interval cherry-pick types, and a source-only format for every other type.
 */
using System;


namespace Codice.CM.Common.Merge
{
    /// <summary>

    /// Contains information about a merge link.

    /// </summary>

    [Serializable]
    public class PendingMergeLink
    {
        private long mBaseChangesetId;
        private long mSourceChangesetId;
        private MergeType mMergeType;

        private MergeChange[] mRevisionMerges;

        public long BaseChangesetId { get { return mBaseChangesetId; } }
        public long SourceChangesetId { get { return mSourceChangesetId; } }
        public MergeType MergeType { get { return mMergeType; } }
        /// <summary>
        /// The only settable member; ids and merge type are fixed by the constructors.
        /// </summary>
        public MergeChange[] RevisionMerges
        {
            get
            {
                return mRevisionMerges;
            }
            set
            {
                mRevisionMerges = value;
            }
        }

        /// <summary>
        /// False for both a null and an empty array.
        /// </summary>
        public bool HasRevisionMerges
        {
            get
            {
                return mRevisionMerges != null && mRevisionMerges.Length > 0;
            }
        }

        /// <summary>

        /// Creates a new PendingMergeLink instance.

        /// </summary>

        /// <param name="baseCsetId">The base changeset from the merge.</param>

        /// <param name="sourceCsetId">The source changeset from the merge.</param>

        /// <param name="mergeType">The merge type from the merge.</param>

        public PendingMergeLink(long baseCsetId, long sourceCsetId, MergeType mergeType)
        {
            mBaseChangesetId = baseCsetId;
            mSourceChangesetId = sourceCsetId;
            mMergeType = mergeType;
        }

        public PendingMergeLink(
            long baseCsetId,
            long sourceCsetId,
            MergeType mergeType,
            MergeChange[] revisionMerges) : this(baseCsetId, sourceCsetId, mergeType)
        {
            mRevisionMerges = revisionMerges;
        }

        /// <summary>
        /// RevisionMerges is not compared, so links that differ only there are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            PendingMergeLink mergeLink = obj as PendingMergeLink;
            if (mergeLink == null)
                return false;

            if (mBaseChangesetId != mergeLink.BaseChangesetId)
                return false;

            if (mSourceChangesetId != mergeLink.SourceChangesetId)
                return false;

            if (mMergeType != mergeLink.MergeType)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Builds text such as "10#12#" followed by the merge type's integer value, from the
            // same three fields Equals compares, so equal links hash alike.
            string strHashComputation = string.Format(
                "{0}#{1}#{2}", 
                mBaseChangesetId, mSourceChangesetId, (int)mMergeType);

            return strHashComputation.GetHashCode();
        }
    }

    public static class PendingMergeLinkStringSerializer
    {
        /// <summary>
        /// A null array gives an empty string, and an empty array yields one through string.Join
        /// too; two links give "first;second".
        /// </summary>
        public static string ConvertMergeLinksToString(
            PendingMergeLink[] pendingMergeLinks, string repName, string serverForDisplay)
        {
            if (pendingMergeLinks == null)
                return string.Empty;

            string[] mergeLinkParts = new string[pendingMergeLinks.Length];
            for(int i = 0; i < pendingMergeLinks.Length; i++)
            {
                mergeLinkParts[i] = GetMergeLinkAsString(pendingMergeLinks[i], repName, serverForDisplay);
            }
            
            return string.Join(";", mergeLinkParts);
        }

        private static string GetMergeLinkAsString(
            PendingMergeLink mergeLink, string repName, string serverForDisplay)
        {
            // Example: IntervalCherrypick, base 5, source 9, repository r, server s gives
            // "mergetype:intervalcherrypick,base:5@rep:r@s,source:9@rep:r@repserver:s".
            if (IsInterval(mergeLink))
                return string.Format(
                    INTERVAL_MERGE_LINK_FORMAT,
                    GetMergeTypeString(mergeLink.MergeType),
                    mergeLink.BaseChangesetId,
                    mergeLink.SourceChangesetId,
                    repName,
                    serverForDisplay);

            // Example: Merge with source 9 gives "mergetype:merge,source:9@rep:r@repserver:s"; the
            // base id is not written.
            return string.Format(
                NOT_INTERVAL_MERGE_LINK_FORMAT,
                GetMergeTypeString(mergeLink.MergeType),
                mergeLink.SourceChangesetId,
                repName,
                serverForDisplay);
        }

        private static bool IsInterval(PendingMergeLink mergeLink)
        {
            return (mergeLink.MergeType == MergeType.IntervalCherrypick ||
                mergeLink.MergeType == MergeType.IntervalCherrypickSubtractive);
        }

        /// <summary>
        /// An unlisted merge type maps to an empty string, leaving nothing after "mergetype:".
        /// </summary>
        private static string GetMergeTypeString(MergeType mergeType)
        {
            switch (mergeType)
            {
                case MergeType.Cherrypicking:
                    return CHERRY_PICK_LINK;
                case MergeType.CherrypickSubtractive:
                    return CHERRY_PICK_SUBSTRACTIVE_LINK;
                case MergeType.IntervalCherrypick:
                    return INTERVAL_CHERRY_PICK_LINK;
                case MergeType.IntervalCherrypickSubtractive:
                    return INTERVAL_CHERRY_PICK_SUBSTRACTIVE_LINK;
                case MergeType.Merge:
                    return MERGE_LINK;
                default:
                    return string.Empty;
            }
        }

        private const string MERGE_LINK = "merge";
        private const string CHERRY_PICK_LINK = "cherrypick";
        private const string INTERVAL_CHERRY_PICK_LINK = "intervalcherrypick";
        private const string CHERRY_PICK_SUBSTRACTIVE_LINK = "cherrypicksubtractive";
        private const string INTERVAL_CHERRY_PICK_SUBSTRACTIVE_LINK = "intervalcherrypicksubtractive";

        /// <summary>
        /// Placeholders: {0} type text, {1} base, {2} source, {3} repository name, {4} server.
        /// </summary>
        private const string INTERVAL_MERGE_LINK_FORMAT =
            "mergetype:{0},base:{1}@rep:{3}@{4},source:{2}@rep:{3}@repserver:{4}";
        /// <summary>
        /// Placeholders: {0} type text, {1} source, {2} repository name, {3} server.
        /// </summary>
        private const string NOT_INTERVAL_MERGE_LINK_FORMAT =
            "mergetype:{0},source:{1}@rep:{2}@repserver:{3}";
    }
}
