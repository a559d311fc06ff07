/*
 * Supplies the secured-item lookup used by filtering and pruning: for a branch it returns each
 * applying secured item id mapped to its ACL id. Default is a shared instance.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

namespace SecurityManager.CheckPerm.CheckSecuredItems
{
    internal class GetApplyingSecuredItemAclIdByItemId : IGetApplyingSecuredItemAclIdByItemId
    {
        Dictionary<long, long> IGetApplyingSecuredItemAclIdByItemId.Get(
            uint orgId, RepId repId, long brId)
        {
            return DataQueryFactory.GetSecuredItemQuery().
                GetSecuredItemAclIdByItemIdApplyingToBranch(orgId, repId, brId);
        }

        internal static readonly GetApplyingSecuredItemAclIdByItemId Default =
            new GetApplyingSecuredItemAclIdByItemId();
    }
}
