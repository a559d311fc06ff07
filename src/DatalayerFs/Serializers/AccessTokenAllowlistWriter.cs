using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Appends SEID ids to the access token allowlist.
    /// </summary>
    internal static class AccessTokenAllowlistWriter
    {
        internal static void Write(List<int> seidIds, IMemoryMappedStorageFile file)
        {
            AccessTokenAllowlistRow[] rows = new AccessTokenAllowlistRow[seidIds.Count];

            for (int i = 0; i < seidIds.Count; i++)
                rows[i].SeidId = seidIds[i];

            RowFile<AccessTokenAllowlistRow>.Append(rows, file);
        }

        /// <summary>
        /// A new allowlist starts with one SEID (everybody), so that nobody is locked out.
        /// </summary>
        internal static void WriteRowIfFileIsEmpty(IMemoryMappedStorageFile file, int seidId)
        {
            if (!AccessTokenAllowlistReader.IsEmpty(file))
                return;

            Write(new List<int> { seidId }, file);
        }
    }
}
