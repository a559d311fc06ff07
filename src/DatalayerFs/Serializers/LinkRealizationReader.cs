using System.Collections.Generic;
using System.Linq;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads LinkRealizationRow rows (links between two objects, such as merges between
    /// changesets). A deleted row keeps its place with an Id of -1.
    /// </summary>
    internal static class LinkRealizationReader
    {
        internal static List<LinkRealizationRow> Read(
            IFindCondition<LinkRealizationRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<LinkRealizationRow>.Read(condition, file, IsLive);
        }

        internal static List<LinkRealizationRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        /// <summary>
        /// Offsets of the rows of the given link realizations.
        /// </summary>
        internal static List<long> ReadOffsets(ICollection<int> linkRealizationIds, IMemoryMappedStorageFile file)
        {
            return RowFile<LinkRealizationRow>.ReadWithOffsets(null, file, IsLive)
                .Where(r => linkRealizationIds.Contains(r.Row.Id))
                .Select(r => r.Offset)
                .ToList();
        }

        internal static bool IsLive(ref LinkRealizationRow row)
        {
            return !LinkRealizationRow.IsEmpty(ref row);
        }
    }
}
