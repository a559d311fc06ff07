/*
 * Link filter that matches rows whose Id equals the single value given at construction, with no
 * set or predicate involved.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// The link with the given object id.
    /// </summary>
    internal class FindByLinkId : IFindCondition<LinkRow>
    {
        internal FindByLinkId(int value)
        {
            mValue = value;
        }

        bool IFindCondition<LinkRow>.Matches(ref LinkRow current)
        {
            return current.Id == mValue;
        }

        readonly int mValue;
    }
}
