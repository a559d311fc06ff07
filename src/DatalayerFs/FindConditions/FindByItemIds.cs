using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Matches the items whose identifier is in the given set.
    /// </summary>
    internal class FindByItemIds : IFindCondition<ItemRow>
    {
        HashSet<int> mTargetItemIds;

        /// <param name="itemIds">The item identifiers to find.</param>
        internal FindByItemIds(ICollection<long> itemIds)
        {
            mTargetItemIds = new HashSet<int>();
            foreach (long id in itemIds)
            {
               // Ids must fit in int, because the cast keeps only the low 32 bits.
               mTargetItemIds.Add((int)id);
            }
        }

        /// <param name="itemIds">The item identifiers to find.</param>
        internal FindByItemIds(HashSet<int> itemIds)
        {
            // The set is kept by reference, not copied, so later changes to it change what
            // matches.
            mTargetItemIds = itemIds;
        }

        bool IFindCondition<ItemRow>.Matches(ref ItemRow current)
        {
            return mTargetItemIds.Contains(current.Id);
        }
    }
}
