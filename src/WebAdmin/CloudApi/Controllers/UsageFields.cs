/*
 * Holds the usage field names and a Flags enum for choosing usage sections.
 */
using System;

namespace WebAdmin.CloudApi.Controllers
{
    public static class UsageFields
    {
        internal const string USERS_INFO = "usersinfo";
        internal const string ORGANIZATION_INFO = "organizationinfo";

        [Flags]
        public enum Values
        {
            None = 0,
            UsersInfo = 1,
            OrganizationInfo = 2,
            /// <summary>
            /// All combines both flags: UsersInfo | OrganizationInfo is 1 | 2 = 3.
            /// </summary>
            All = 3
        }
    }
}
