/*
 * Reads the SEID ids in the access token allowlist file and finds the offsets of rows that match a
 * condition. Rows that RowFile reads as empty are skipped by IsLive. IsEmpty and ReadAll pass no
 * condition, then count or collect the live rows.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads the access token allowlist: the SEID ids allowed to use access tokens.
    /// </summary>
    internal static class AccessTokenAllowlistReader
    {
        /// <summary>
        /// Builds the full list of live rows only to test its count, so a file holding nothing but
        /// emptied rows counts as empty.
        /// </summary>
        internal static bool IsEmpty(IMemoryMappedStorageFile file)
        {
            return RowFile<AccessTokenAllowlistRow>.Read(null, file, IsLive).Count == 0;
        }

        internal static List<int> ReadAll(IMemoryMappedStorageFile file, out bool isFileEmpty)
        {
            List<int> result = new List<int>();

            foreach (AccessTokenAllowlistRow row in RowFile<AccessTokenAllowlistRow>.Read(null, file, IsLive))
                result.Add(row.SeidId);

            // Empty here means no live rows, the same test IsEmpty uses.
            isFileEmpty = result.Count == 0;
            return result;
        }

        /// <summary>
        /// Offsets of the matching rows.
        /// </summary>
        internal static List<int> FindOffsets(IFindCondition<AccessTokenAllowlistRow> condition, IMemoryMappedStorageFile file)
        {
            List<int> result = new List<int>();

            foreach (RowWithOffset<AccessTokenAllowlistRow> row in
                RowFile<AccessTokenAllowlistRow>.ReadWithOffsets(condition, file, IsLive))
            {
                result.Add((int)row.Offset);
            }

            return result;
        }

        internal static bool IsLive(ref AccessTokenAllowlistRow row)
        {
            return !AccessTokenAllowlistRow.IsEmpty(ref row);
        }
    }
}
