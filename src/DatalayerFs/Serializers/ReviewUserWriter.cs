namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes and edits ReviewUserRow rows. A reviewer is identified by review, user and type.
    /// </summary>
    internal static class ReviewUserWriter
    {
        internal static void Write(ref ReviewUserRow row, IMemoryMappedStorageFile file)
        {
            RowFile<ReviewUserRow>.Append(ref row, file);
        }

        /// <summary>
        /// Sets the status of the reviewer row that has the same review, user and type.
        /// </summary>
        internal static void Update(ref ReviewUserRow row, IMemoryMappedStorageFile file)
        {
            ReviewUserRow newRow = row;

            RowFile<ReviewUserRow>.Update(
                new PredicateCondition<ReviewUserRow>((ref ReviewUserRow r) =>
                    r.ReviewId == newRow.ReviewId && r.UserId == newRow.UserId && r.Type == newRow.Type),
                file,
                ReviewUserReader.IsLive,
                (ref ReviewUserRow r) => r = newRow);
        }

        /// <summary>
        /// Deletes the matching rows (only the first one when bOnlyFirst is set); a deleted row
        /// keeps its place with a ReviewId of -1.
        /// </summary>
        internal static void Delete(
            IFindCondition<ReviewUserRow> condition, IMemoryMappedStorageFile file, bool bOnlyFirst)
        {
            bool bDeleted = false;

            RowFile<ReviewUserRow>.Update(
                new PredicateCondition<ReviewUserRow>((ref ReviewUserRow r) =>
                    !(bOnlyFirst && bDeleted) && condition.Matches(ref r)),
                file,
                ReviewUserReader.IsLive,
                (ref ReviewUserRow r) =>
                {
                    r.ReviewId = -1;
                    bDeleted = true;
                });
        }
    }
}
