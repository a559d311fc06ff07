/*
 * Accepts a realization row when SourceObject equals the one object id held, and ignores
 * AttributeId, so every attribute value on that object passes.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Attribute values set on one object.
    /// </summary>
    internal class FindByAttributeRealizationSourceId : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationSourceId(int value)
        {
            mValue = value;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return current.SourceObject == mValue;
        }

        readonly int mValue;
    }
}
