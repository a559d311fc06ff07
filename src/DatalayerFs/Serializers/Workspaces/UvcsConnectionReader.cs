/*
 * Finds connection rows in a memory-mapped file by Guid, or reads them all, and passes IsLive to
 * every read so that deleted rows are skipped.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.Serializers.Workspaces
{
    /// <summary>
    /// Reads UvcsConnectionRow rows. A deleted connection has an empty id.
    /// </summary>
    internal static class UvcsConnectionReader
    {
        /// <summary>
        /// UvcsConnectionRow.Empty when there is no such connection.
        /// </summary>
        internal static UvcsConnectionRow Read(Guid id, IMemoryMappedStorageFile file)
        {
            // Gives back the first live row whose id matches, falling back to the Empty row passed
            // here.
            return RowFile<UvcsConnectionRow>.ReadFirst(ById(id), file, IsLive, UvcsConnectionRow.Empty);
        }

        internal static List<UvcsConnectionRow> ReadAll(IMemoryMappedStorageFile file)
        {
            // With no condition given, IsLive alone decides which rows are returned.
            return RowFile<UvcsConnectionRow>.Read(null, file, IsLive);
        }

        internal static IFindCondition<UvcsConnectionRow> ById(Guid id)
        {
            // Decodes each row's id field into a Guid before comparing, so rows match on the Guid
            // value.
            return new PredicateCondition<UvcsConnectionRow>(
                (ref UvcsConnectionRow r) => UvcsConnectionRow.GetId(ref r) == id);
        }

        internal static bool IsLive(ref UvcsConnectionRow row)
        {
            // Rows that IsEmpty reports as deleted are left out of both reads above.
            return !UvcsConnectionRow.IsEmpty(ref row);
        }
    }
}
