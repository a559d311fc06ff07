/*
 * Declares one query that returns a long-to-long map for an organization, repository and branch.
 */
using System.Collections.Generic;
using Codice.CM.Common;

namespace SecurityManager.CheckPerm.CheckSecuredItems
{
    public interface IGetApplyingSecuredItemAclIdByItemId
    {
        Dictionary<long, long> Get(uint orgId, RepId repId, long brId);
    }
}
