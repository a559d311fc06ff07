using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads ReviewCommentRow rows. A deleted row keeps its place with an Id of -1.
    /// </summary>
    internal static class ReviewCommentReader
    {
        /// <summary>
        /// The comment counts of one review. Timeline entries (status changes and the like) are
        /// not comments.
        /// </summary>
        internal class Stats
        {
            internal int CommentsCount;
            internal int UserCommentsCount;
            internal int UnresolvedChangesCount;
            internal int UnansweredQuestionsCount;
        }

        internal static List<ReviewCommentRow> Read(
            IFindCondition<ReviewCommentRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<ReviewCommentRow>.Read(condition, file, IsLive);
        }

        internal static List<ReviewCommentRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static ReviewCommentRow ReadFirst(
            IFindCondition<ReviewCommentRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<ReviewCommentRow>.ReadFirst(condition, file, IsLive, ReviewCommentRow.Empty);
        }

        /// <summary>
        /// The offset of the comment's row, or -1.
        /// </summary>
        internal static long ReadFirstOffset(int commentId, IMemoryMappedStorageFile file)
        {
            long offset;
            ReviewCommentRow row;
            RowFile<ReviewCommentRow>.TryReadFirst(
                new PredicateCondition<ReviewCommentRow>((ref ReviewCommentRow r) => r.Id == commentId),
                file, IsLive, out offset, out row);
            return offset;
        }

        /// <summary>
        /// Counts, per review, the matching comments: every non-timeline comment, and apart the
        /// plain user comments.
        /// </summary>
        internal static Dictionary<int, Stats> ReadReviewStats(
            IFindCondition<ReviewCommentRow> condition, IMemoryMappedStorageFile file)
        {
            Dictionary<int, Stats> result = new Dictionary<int, Stats>();

            foreach (ReviewCommentRow row in Read(condition, file))
            {
                if (row.Type == (byte)CodeReviewCommentType.Timeline)
                    continue;

                Stats stats;
                if (!result.TryGetValue(row.ReviewId, out stats))
                {
                    stats = new Stats();
                    result.Add(row.ReviewId, stats);
                }

                stats.CommentsCount++;

                if (row.Type == (byte)CodeReviewCommentType.Comment)
                    stats.UserCommentsCount++;
            }

            return result;
        }

        internal static bool IsLive(ref ReviewCommentRow row)
        {
            return !ReviewCommentRow.IsEmpty(ref row);
        }
    }
}
