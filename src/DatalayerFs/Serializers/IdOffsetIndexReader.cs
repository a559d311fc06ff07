using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads the index files that map an object id to the offset of its row in a data file.
    /// </summary>
    internal static class IdOffsetIndexReader
    {
        /// <summary>
        /// Returns the offsets, inside the index file, of the live entries for the given ids.
        /// </summary>
        internal static List<long> FindIdOffsetEntryOffsets(HashSet<int> ids, IMemoryMappedStorageFile indexFile)
        {
            List<long> result = new List<long>();

            foreach (RowWithOffset<IdOffsetIndexRow> entry in RowFile<IdOffsetIndexRow>.ReadWithOffsets(
                null, indexFile, IsLive))
            {
                if (ids.Contains(entry.Row.Id))
                    result.Add(entry.Offset);
            }

            return result;
        }

        internal static bool IsLive(ref IdOffsetIndexRow row)
        {
            return row.Id != -1;
        }
    }
}
