using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes and edits ReviewCommentRow rows. A deleted row keeps its place with an Id of -1.
    /// </summary>
    internal static class ReviewCommentWriter
    {
        internal static void Write(ref ReviewCommentRow row, IMemoryMappedStorageFile file)
        {
            RowFile<ReviewCommentRow>.Append(ref row, file);
        }

        /// <summary>
        /// Replaces the row of the comment with the same id.
        /// </summary>
        internal static void Update(ref ReviewCommentRow row, IMemoryMappedStorageFile file)
        {
            ReviewCommentRow newRow = row;

            RowFile<ReviewCommentRow>.Update(
                new PredicateCondition<ReviewCommentRow>((ref ReviewCommentRow r) => r.Id == newRow.Id),
                file,
                ReviewCommentReader.IsLive,
                (ref ReviewCommentRow r) => r = newRow);
        }

        /// <summary>
        /// Returns the ids of the comments deleted.
        /// </summary>
        internal static HashSet<int> Delete(IFindCondition<ReviewCommentRow> condition, IMemoryMappedStorageFile file)
        {
            HashSet<int> result = new HashSet<int>();

            RowFile<ReviewCommentRow>.Update(
                condition, file, ReviewCommentReader.IsLive,
                (ref ReviewCommentRow r) =>
                {
                    result.Add(r.Id);
                    r.Id = -1;
                });

            return result;
        }

        /// <summary>
        /// Comments applied in a changeset that is deleted go back to not applied (-1).
        /// </summary>
        internal static void ResetAppliedInChangesetId(int changesetId, IMemoryMappedStorageFile file)
        {
            RowFile<ReviewCommentRow>.Update(
                new PredicateCondition<ReviewCommentRow>(
                    (ref ReviewCommentRow r) => r.AppliedInChangesetId == changesetId),
                file,
                ReviewCommentReader.IsLive,
                (ref ReviewCommentRow r) => r.AppliedInChangesetId = -1);
        }
    }
}
