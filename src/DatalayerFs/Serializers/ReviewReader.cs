/*
 * Queries the reviews data file through RowFile with IsLive as the live filter, so rows deleted to
 * Id -1 are skipped. Results come back as whole rows, as id and offset pairs, or as a single
 * offset.
 */
using System.Collections.Generic;
using System.Linq;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads ReviewRow rows from a reviews data file. A deleted row keeps its place with an Id of
    /// -1.
    /// </summary>
    internal static class ReviewReader
    {
        /// <summary>
        /// Pairs a review id with the byte offset of its row, as ReadWithOffsets reports it,
        /// without keeping the whole row.
        /// </summary>
        internal struct IdAndOffset
        {
            internal int Id;
            internal long Offset;
        }

        internal static List<ReviewRow> Read(IFindCondition<ReviewRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<ReviewRow>.Read(condition, file, IsLive);
        }

        internal static List<ReviewRow> ReadAll(IMemoryMappedStorageFile file)
        {
            // A null condition, which ReadAll uses to read every live row.
            return Read(null, file);
        }

        internal static ReviewRow ReadFirst(IFindCondition<ReviewRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<ReviewRow>.ReadFirst(condition, file, IsLive, ReviewRow.Empty);
        }

        internal static List<IdAndOffset> ReadIdsAndOffsets(
            IFindCondition<ReviewRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<ReviewRow>.ReadWithOffsets(condition, file, IsLive)
                .Select(r => new IdAndOffset { Id = r.Row.Id, Offset = r.Offset })
                .ToList();
        }

        /// <summary>
        /// The offset of the review's row, or -1.
        /// </summary>
        internal static long ReadOffset(int reviewId, IMemoryMappedStorageFile file)
        {
            long offset;
            ReviewRow row;
            RowFile<ReviewRow>.TryReadFirst(
                new PredicateCondition<ReviewRow>((ref ReviewRow r) => r.Id == reviewId),
                file, IsLive, out offset, out row);
            // -1 when no live row has the id; the bool that TryReadFirst returns is not needed for
            // that.
            return offset;
        }

        internal static bool IsLive(ref ReviewRow row)
        {
            return !ReviewRow.IsEmpty(ref row);
        }
    }
}
