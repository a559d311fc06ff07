/*
 * Accepts a row only when both its AttributeId and its SourceObject equal the stored pair. When
 * the attribute differs, && skips the object check.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// The value of one attribute on one object.
    /// </summary>
    internal class FindByAttributeRealizationAttributeAndObject : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationAttributeAndObject(int attributeId, int objectId)
        {
            mAttributeId = attributeId;
            mObjectId = objectId;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            // For example, when built with (7, 12), a row (7, 12) matches, but (7, 13) does not.
            return current.AttributeId == mAttributeId && current.SourceObject == mObjectId;
        }

        readonly int mAttributeId;
        readonly int mObjectId;
    }
}
