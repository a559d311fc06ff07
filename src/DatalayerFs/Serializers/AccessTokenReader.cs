/*
 * Reads access token rows through the generic RowFile helpers and passes IsLive as the row filter,
 * so tokens deleted by AccessTokenWriter.Delete are never returned. FindAccessTokenOffset gives
 * the byte offset that AccessTokenWriter.Delete takes.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads AccessTokenRow rows. A deleted token has an empty id.
    /// </summary>
    internal static class AccessTokenReader
    {
        internal static List<AccessTokenRow> Read(IFindCondition<AccessTokenRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<AccessTokenRow>.Read(condition, file, IsLive);
        }

        internal static AccessTokenRow ReadFirst(IFindCondition<AccessTokenRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<AccessTokenRow>.ReadFirst(condition, file, IsLive, AccessTokenRow.Empty);
        }

        /// <summary>
        /// The offset of the first matching token, or -1.
        /// </summary>
        internal static long FindAccessTokenOffset(IFindCondition<AccessTokenRow> condition, IMemoryMappedStorageFile file)
        {
            long offset;
            AccessTokenRow row;
            // The bool that TryReadFirst returns is dropped; only the offset out value is passed
            // on to the caller.
            RowFile<AccessTokenRow>.TryReadFirst(condition, file, IsLive, out offset, out row);
            return offset;
        }

        /// <summary>
        /// AccessTokenWriter.UpdateLastUseDate also uses this filter, so a deleted token's last use
        /// date is not changed.
        /// </summary>
        internal static bool IsLive(ref AccessTokenRow row)
        {
            return !AccessTokenRow.IsEmpty(ref row);
        }
    }
}
