/*
 * Combines an exact attribute id with a set of source object ids, held in a HashSet built once at
 * construction. The two constructors end in the same state: one takes int ids, the other casts
 * long ids to int.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Values of one attribute on the objects of the set.
    /// </summary>
    internal class FindByAttributeRealizationAttrIdAndSourceIds : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationAttrIdAndSourceIds(int attributeId, IEnumerable<int> sourceIds)
        {
            mAttributeId = attributeId;
            mSourceIds = new HashSet<int>(sourceIds);
        }

        internal FindByAttributeRealizationAttrIdAndSourceIds(int attributeId, IEnumerable<long> sourceIds)
        {
            mAttributeId = attributeId;
            mSourceIds = new HashSet<int>();
            foreach (long id in sourceIds)
                mSourceIds.Add((int)id);
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            // The cheap AttributeId comparison runs first, and && skips the set lookup for other
            // attributes. For example, attribute 7 with sources {3, 5} accepts a row (7, 5) but
            // rejects (7, 4) and (8, 5).
            return current.AttributeId == mAttributeId && mSourceIds.Contains(current.SourceObject);
        }

        readonly int mAttributeId;
        readonly HashSet<int> mSourceIds;
    }
}
