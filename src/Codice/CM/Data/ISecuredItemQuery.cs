/*
 * Reads the secured items of one repository. It returns all items, security infos for all items or
 * for a list of item ids, and a map from item id to ACL id for items that apply to one branch.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Security;

namespace Codice.CM.Data
{
    public interface ISecuredItemQuery
    {
        List<SecuredItemInfo> GetAllSecuredItems(uint orgId, RepId repId);

        Dictionary<long, long> GetSecuredItemAclIdByItemIdApplyingToBranch(
            uint orgId, RepId repId, long brId);

        List<SecuredItemSecurityInfo> GetAllSecuredItemSecurityInfos(
            uint orgId, RepId repId);

        List<SecuredItemSecurityInfo> GetSecuredItemSecurityInfoByItemIds(
            uint orgId, RepId repId, List<long> itemIds);
    }
}
