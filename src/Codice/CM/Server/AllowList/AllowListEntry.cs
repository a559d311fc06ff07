/*
 * Holds one allowlist rule: an address prefix and the user names it admits, where an empty user
 * list admits any user.
 */
using System.Collections.Generic;

namespace Codice.CM.Server.AllowList
{
    public class AllowListEntry
    {
        public readonly string IPAddress;
        public readonly List<string> Users;

        internal AllowListEntry(string address, List<string> users)
        {
            IPAddress = address;
            Users = users;
        }
    }
}
