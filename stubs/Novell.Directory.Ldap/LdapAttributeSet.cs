// Stand-in for Novell.Directory.Ldap.LdapAttributeSet (the Novell LDAP library is not served on
// NuGet): the attributes of an entry by name; attribute names compare ignoring case, as in LDAP.
using System;
using System.Collections.Generic;

namespace Novell.Directory.Ldap
{
    public class LdapAttributeSet : Dictionary<string, LdapAttribute>
    {
        public LdapAttributeSet()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
