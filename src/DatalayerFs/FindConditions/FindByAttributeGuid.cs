/*
 * Holds one Guid and accepts an attribute row when the Guid that AttributeRow.GetGuid reads from
 * the row equals it. Guid equality compares the full value, so the match is exact.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// The attribute with the given guid.
    /// </summary>
    internal class FindByAttributeGuid : IFindCondition<AttributeRow>
    {
        internal FindByAttributeGuid(Guid guid)
        {
            mGuid = guid;
        }

        bool IFindCondition<AttributeRow>.Matches(ref AttributeRow current)
        {
            return AttributeRow.GetGuid(ref current) == mGuid;
        }

        readonly Guid mGuid;
    }
}
