/*
 * Fetches the item ids of the directories above a path in a changeset, optionally ignoring case;
 * PruneTreeBySecuredItems.Prune builds its parent map from this list.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

namespace SecurityManager.CheckPerm.CheckSecuredItems
{
    internal class GetParenItemIdsFromPath : IGetParenItemIdsFromPath
    {
        List<long> IGetParenItemIdsFromPath.Get(
            uint orgId, RepId repId, long csetId, string cmpath, bool bIgnoreCase)
        {
            return DataQueryFactory.
                Get().GetParentItemIdsFromPath(orgId, repId, csetId, cmpath, bIgnoreCase);
        }

        internal static readonly GetParenItemIdsFromPath Default =
            new GetParenItemIdsFromPath();
    }
}
