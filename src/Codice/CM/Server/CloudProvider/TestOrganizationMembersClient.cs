/*
 * Stands in for the organization service by building a fixed number of synthetic users with
 * predictable credentials. The organization passed to Get is ignored; names come from the
 * organization given to the constructor. Groups, AuthProviders and Error are left null.
 */
using System.Collections.Generic;

using Codice.Utils;

using static Codice.CM.Server.CloudProvider.CloudProvider;

namespace Codice.CM.Server.CloudProvider
{
    internal class TestOrganizationMembersClient :
        IGetOrganizationInfo
    {
        private readonly string mOrganization;
        private readonly int mNumUsers;

        public TestOrganizationMembersClient(string organization, int numUsers)
        {
            mOrganization = organization;
            mNumUsers = numUsers;
        }

        OrganizationInfo IGetOrganizationInfo.Get(string organization)
        {
            var orgInfo = new OrganizationInfo();
            // Capacity is preallocated; zero users gives an empty list.
            orgInfo.Users = new List<OrganizationInfo.UserInfo>(mNumUsers);

            for (int i = 0; i < mNumUsers; i++)
            {
                // E.g. organization "acme" and i 2 give "acme_user_2", and the password hash is
                // derived from a clear text built from that name.
                string email = mOrganization + "_user_" + i;
                string clearPassword = "secureP@ssW14d_" + email;
                string hashedPassword = CryptoServices.GetOneWayCipherPassword(clearPassword, false);

                orgInfo.Users.Add(new OrganizationInfo.UserInfo { Email = email, HashedPassword = hashedPassword });
            }

            return orgInfo;
        }
    }
}
