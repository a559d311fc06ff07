/*
 * Filters secured item rows to those whose ItemId appears in a set fixed at construction. Only the
 * reference is kept, so later changes to the set change what matches.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindBySecuredItemItemIds : IFindCondition<SecuredItemRow>
    {
        internal FindBySecuredItemItemIds(HashSet<int> itemIds)
        {
            mItemIds = itemIds;
        }

        bool IFindCondition<SecuredItemRow>.Matches(ref SecuredItemRow current)
        {
            return mItemIds.Contains(current.ItemId);
        }

        readonly HashSet<int> mItemIds;
    }
}
