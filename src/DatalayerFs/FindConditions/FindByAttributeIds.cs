/*
 * Accepts attribute rows whose Id is in a HashSet built once at construction, which gives a
 * constant-time lookup per row. Duplicate ids in the input collapse into one entry.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Attributes whose id is in the set.
    /// </summary>
    internal class FindByAttributeIds : IFindCondition<AttributeRow>
    {
        internal FindByAttributeIds(IEnumerable<int> ids)
        {
            mIds = new HashSet<int>(ids);
        }

        internal FindByAttributeIds(IEnumerable<long> ids)
        {
            mIds = new HashSet<int>();
            // Each long id is cast to int, so both constructors fill the same set type.
            foreach (long id in ids)
                mIds.Add((int)id);
        }

        bool IFindCondition<AttributeRow>.Matches(ref AttributeRow current)
        {
            return mIds.Contains(current.Id);
        }

        readonly HashSet<int> mIds;
    }
}
