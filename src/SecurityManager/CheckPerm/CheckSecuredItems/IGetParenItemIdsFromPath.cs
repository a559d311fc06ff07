/*
 * Declares one query that returns a list of ids for a path in a changeset, with optional
 * case-insensitive matching.
 */
using System.Collections.Generic;
using Codice.CM.Common;

namespace SecurityManager.CheckPerm.CheckSecuredItems
{
    public interface IGetParenItemIdsFromPath
    {
        List<long> Get(
            uint orgId, RepId repId, long csetId, string cmpath, bool bIgnoreCase);
    }
}
