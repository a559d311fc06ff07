/*
 * Compares only AttributeId with the stored id. SourceObject and the value are not read, so rows
 * from every object pass when the attribute matches.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Values of one attribute, on any object.
    /// </summary>
    internal class FindByAttributeRealizationAttrId : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationAttrId(int value)
        {
            mValue = value;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return current.AttributeId == mValue;
        }

        readonly int mValue;
    }
}
