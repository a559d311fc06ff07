/*
 * Reads attribute realization rows through RowFile with IsLive as the filter.
 * FindAttributeRealizationOffsets gives byte positions for callers that edit rows in place.
 */
using System.Collections.Generic;
using System.Linq;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads AttributeRealizationRow rows (attribute values set on objects). A deleted row keeps
    /// its place with an Id of -1.
    /// </summary>
    internal static class AttributeRealizationReader
    {
        internal static List<AttributeRealizationRow> Read(
            IFindCondition<AttributeRealizationRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<AttributeRealizationRow>.Read(condition, file, IsLive);
        }

        internal static List<AttributeRealizationRow> ReadAll(IMemoryMappedStorageFile file)
        {
            // A null condition means every live row is returned.
            return Read(null, file);
        }

        internal static AttributeRealizationRow ReadFirst(
            IFindCondition<AttributeRealizationRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<AttributeRealizationRow>.ReadFirst(
                condition, file, IsLive, AttributeRealizationRow.Empty);
        }

        /// <summary>
        /// Only the offsets of the rows that ReadWithOffsets pairs with offsets are kept.
        /// </summary>
        internal static List<long> FindAttributeRealizationOffsets(
            IFindCondition<AttributeRealizationRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<AttributeRealizationRow>.ReadWithOffsets(condition, file, IsLive)
                .Select(r => r.Offset).ToList();
        }

        /// <summary>
        /// AttributeRealizationWriter passes this filter to its updates, so deleted rows are left
        /// untouched.
        /// </summary>
        internal static bool IsLive(ref AttributeRealizationRow row)
        {
            return !AttributeRealizationRow.IsEmpty(ref row);
        }
    }
}
