/*
 * Declares user lookups within an organization: a SEID's name, the security members, a SEID from a
 * user or group name, and a user's group names.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers
{
    public interface IUsersQuery
    {
        string GetName(string orgName, SEID seid);

        IEnumerable<SecurityMember> GetSecurityMembers(
            string organization,
            SEID user);

        SEID GetSeidFromName(string organization, string name, bool bIsGroup);

        IList<string> GetUserGroups(
            string organization,
            SEID user);
    }
}
