/*
 * Immutable pair of an organization name prefix and a user count, both set once in the
 * constructor.
 */
namespace Codice.CM.Server
{
    class TestOrganizationUsers
    {
        internal readonly string OrganizationNamePrefix;
        internal readonly int NumUsers;

        internal TestOrganizationUsers(string orgNamePrefix, int users)
        {
            OrganizationNamePrefix = orgNamePrefix;
            NumUsers = users;
        }
    }
}
