/*
 * Changes rows of the reviews data file in place. Each edit builds a callback that RowFile.Update
 * runs on every live row whose Id matches, so rows with a repeated Id would all change. Write only
 * appends. The edits that take a DateTime store its Ticks in ModifiedTimestamp along with the
 * field they change.
 */
using System;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes and edits ReviewRow rows in a reviews data file. Every change also sets the review's
    /// modification time.
    /// </summary>
    internal static class ReviewWriter
    {
        internal static void Write(ref ReviewRow row, IMemoryMappedStorageFile file)
        {
            RowFile<ReviewRow>.Append(ref row, file);
        }

        /// <summary>
        /// Replaces the row of the review with the same id.
        /// </summary>
        internal static void Update(ref ReviewRow row, IMemoryMappedStorageFile file)
        {
            // A lambda cannot capture a ref parameter, so the row is first copied into a local.
            // The callback then overwrites the whole stored row, Id included, with this copy.
            ReviewRow newRow = row;
            UpdateById(row.Id, file, (ref ReviewRow r) => r = newRow);
        }

        internal static void UpdateModifiedTimestamp(int reviewId, long timestamp, IMemoryMappedStorageFile file)
        {
            // Takes ticks as a raw long, unlike the other edits, which convert a DateTime with
            // Ticks.
            UpdateById(reviewId, file, (ref ReviewRow r) => r.ModifiedTimestamp = timestamp);
        }

        internal static void UpdateTitle(int reviewId, long titleOffset, DateTime timestamp, IMemoryMappedStorageFile file)
        {
            UpdateById(reviewId, file, (ref ReviewRow r) =>
            {
                r.TitleOffset = titleOffset;
                r.ModifiedTimestamp = timestamp.Ticks;
            });
        }

        internal static void UpdateStatus(
            int reviewId, CodeReviewStatus status, DateTime timestamp, IMemoryMappedStorageFile file)
        {
            UpdateById(reviewId, file, (ref ReviewRow r) =>
            {
                r.Status = (byte)status;
                r.ModifiedTimestamp = timestamp.Ticks;
            });
        }

        internal static void UpdateMergeRequestStatus(
            int reviewId, MergeRequestStatus status, DateTime timestamp, IMemoryMappedStorageFile file)
        {
            UpdateById(reviewId, file, (ref ReviewRow r) =>
            {
                r.MergeRequestStatus = (byte)status;
                r.ModifiedTimestamp = timestamp.Ticks;
            });
        }

        internal static void UpdateMergeRequestDestinationBranch(
            int reviewId, int branchId, DateTime timestamp, IMemoryMappedStorageFile file)
        {
            UpdateById(reviewId, file, (ref ReviewRow r) =>
            {
                r.MergeDestinationBranchId = branchId;
                r.ModifiedTimestamp = timestamp.Ticks;
            });
        }

        static void UpdateById(int reviewId, IMemoryMappedStorageFile file, RowUpdater<ReviewRow> update)
        {
            // Matches by value and lets ReviewReader.IsLive decide liveness, so rows it treats as
            // deleted are never changed, even when their Id matches.
            RowFile<ReviewRow>.Update(
                new PredicateCondition<ReviewRow>((ref ReviewRow r) => r.Id == reviewId),
                file,
                ReviewReader.IsLive,
                update);
        }
    }
}
