/*
 * Answers user and group questions for the web API. SEID-to-name resolution goes through a
 * SeidNameResolver kept for the instance. Member lists, name-to-SEID lookups and group memberships
 * each get an organization-specific object from SecurityFactory.GetUser on every call.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

using PlasticPipe.Server;

using SecurityManager;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class UsersQuery : IUsersQuery
    {
        public UsersQuery()
        {
            mSeidNameResolver = new SeidNameResolver();
        }

        ///////////////////////////////////////////////////////////////////
        // interface IUsersQuery implementation

        string IUsersQuery.GetName(string orgName, SEID seid)
        {
            return mSeidNameResolver.ResolveSeidName(orgName, seid);
        }

        IEnumerable<SecurityMember> IUsersQuery.GetSecurityMembers(string organization, SEID user)
        {
            return SecurityFactory.GetUser(organization).GetSecurityMembers(string.Empty, user);
        }

        SEID IUsersQuery.GetSeidFromName(string organization, string name, bool bIsGroup)
        {
            return SecurityFactory.GetUser(organization).GetSEIDFromName(name, bIsGroup);
        }

        IList<string> IUsersQuery.GetUserGroups(string organization, SEID user)
        {
            // Group names come from each SEID's Data value directly, not from the name resolver.
            IList<SEID> groups = SecurityFactory.GetUser(organization).GetSeidGroups(user);
            List<string> groupNames = new List<string>(groups.Count);
            
            foreach (SEID group in groups)
                groupNames.Add(group.Data);

            // Names are sorted with the default string comparer, which is culture-sensitive, and a
            // new list is returned.
            return groupNames.OrderBy(name=> name).ToList();
        }

        private readonly SeidNameResolver mSeidNameResolver;
    }
}
