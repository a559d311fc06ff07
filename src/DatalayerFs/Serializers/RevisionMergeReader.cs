/*
 * Reads live merge rows through RowFile, either as values or as their byte offsets.
 */
using System.Collections.Generic;
using System.Linq;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads RevisionMergeRow rows. A deleted row keeps its place with a LinkRealizationId of -1.
    /// </summary>
    internal static class RevisionMergeReader
    {
        internal static List<RevisionMergeRow> Read(
            IFindCondition<RevisionMergeRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<RevisionMergeRow>.Read(condition, file, IsLive);
        }

        internal static List<long> ReadOffsets(
            IFindCondition<RevisionMergeRow> condition, IMemoryMappedStorageFile file)
        {
            // Offsets count from the start of the file, header included, so they can be passed
            // back to RowFile.ReadAt or WriteAt.
            return RowFile<RevisionMergeRow>.ReadWithOffsets(condition, file, IsLive)
                .Select(r => r.Offset).ToList();
        }

        internal static bool IsLive(ref RevisionMergeRow row)
        {
            return !RevisionMergeRow.IsEmpty(ref row);
        }
    }
}
