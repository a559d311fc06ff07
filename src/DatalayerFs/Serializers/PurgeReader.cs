using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads PurgeRow rows from an organization's purges file. A deleted purge keeps its place
    /// with a RepId of -1.
    /// </summary>
    internal static class PurgeReader
    {
        internal static int CountPurges(IMemoryMappedStorageFile file)
        {
            return RowFile<PurgeRow>.Count(file, IsLive);
        }

        /// <summary>
        /// PurgeRow.Empty when there is no such purge.
        /// </summary>
        internal static PurgeRow Read(Guid purgeId, IMemoryMappedStorageFile file)
        {
            return RowFile<PurgeRow>.ReadFirst(ById(purgeId), file, IsLive, PurgeRow.Empty);
        }

        internal static List<PurgeRow> ReadAll(IFindCondition<PurgeRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<PurgeRow>.Read(condition, file, IsLive);
        }

        /// <summary>
        /// A page of purges in creation order (OrderType.Desc: newest first; None keeps the file
        /// order).
        /// </summary>
        internal static List<PurgeRow> ReadPurges(int startIndex, int limit, OrderType sort, IMemoryMappedStorageFile file)
        {
            IEnumerable<PurgeRow> purges = ReadAll(null, file);

            if (sort == OrderType.Asc)
                purges = purges.OrderBy(p => p.StartTimeStamp);
            else if (sort == OrderType.Desc)
                purges = purges.OrderByDescending(p => p.StartTimeStamp);

            purges = purges.Skip(Math.Max(0, startIndex));

            if (limit > 0)
                purges = purges.Take(limit);

            return purges.ToList();
        }

        internal static IFindCondition<PurgeRow> ById(Guid purgeId)
        {
            return new PredicateCondition<PurgeRow>((ref PurgeRow r) => PurgeRow.GetId(ref r) == purgeId);
        }

        internal static bool IsLive(ref PurgeRow row)
        {
            return !PurgeRow.IsEmpty(ref row);
        }
    }
}
