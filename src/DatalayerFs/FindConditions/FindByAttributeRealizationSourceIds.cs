/*
 * Accepts realization rows whose SourceObject is in a HashSet built at construction. The lookup
 * takes constant time per row and does not consider AttributeId.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Attribute values set on the objects of the set.
    /// </summary>
    internal class FindByAttributeRealizationSourceIds : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationSourceIds(IEnumerable<int> ids)
        {
            mIds = new HashSet<int>(ids);
        }

        /// <summary>
        /// Long ids are cast to int one by one, so both constructors fill the same set type.
        /// </summary>
        internal FindByAttributeRealizationSourceIds(IEnumerable<long> ids)
        {
            mIds = new HashSet<int>();
            foreach (long id in ids)
                mIds.Add((int)id);
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return mIds.Contains(current.SourceObject);
        }

        readonly HashSet<int> mIds;
    }
}
