using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Attribute values whose value is one of the given value offsets.
    /// </summary>
    internal class FindByAttributeRealizationValue : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationValue(HashSet<long> valueOffsets)
        {
            mValueOffsets = valueOffsets;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return mValueOffsets.Contains(current.ValueOffset);
        }

        readonly HashSet<long> mValueOffsets;
    }
}
