using Codice.CM.Common;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Matches the item with the given identifier.
    /// </summary>
    internal class FindByItemId : IFindCondition<ItemRow>
    {
        int mTargetItemId;

        /// <param name="itemId">The item identifier to find.</param>
        internal FindByItemId(int itemId)
        {
            mTargetItemId = itemId;
        }

        /// <summary>
        /// The row is passed by ref, so it is compared in place without copying the struct for each
        /// match.
        /// </summary>
        bool IFindCondition<ItemRow>.Matches(ref ItemRow current)
        {
            return current.Id == mTargetItemId;
        }
    }
}
