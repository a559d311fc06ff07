/*
 * Answers access-token allow-list queries from the server configuration. The combined query builds
 * a new list with the configured users first and then the groups. The separate user and group
 * queries return whatever the configuration getters return.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    internal class AccessTokenAllowListServerConfQuery : IAccessTokenAllowListQuery
    {
        List<SEID> IAccessTokenAllowListQuery.GetAllowedSeids(uint repId)
        {
            List<SEID> allowedUsers = ServerConf.Get().GetAccessTokenAllowedUsers();
            List<SEID> allowedGroups = ServerConf.Get().GetAccessTokenAllowedGroups();

            List<SEID> allowedSeids = new(allowedUsers?.Count ?? 0 + allowedGroups?.Count ?? 0);

            // Either configuration list may be null. A null list adds nothing, so the combined
            // result is an empty list rather than null when both are missing.
            if (allowedUsers != null)
            {
                allowedSeids.AddRange(allowedUsers);
            }

            if (allowedGroups != null)
            {
                allowedSeids.AddRange(allowedGroups);
            }

            return allowedSeids;
        }

        List<SEID> IAccessTokenAllowListQuery.GetAllowedUsers(uint orgId)
        {
            return ServerConf.Get().GetAccessTokenAllowedUsers();
        }

        List<SEID> IAccessTokenAllowListQuery.GetAllowedGroups(uint orgId)
        {
            return ServerConf.Get().GetAccessTokenAllowedGroups();
        }
    }
}
