// Stand-in for Novell.Directory.Ldap.LdapConstraints (the Novell LDAP library is not served on
// NuGet): the per-operation limits that LdapConnection hands on to System.DirectoryServices.Protocols.
namespace Novell.Directory.Ldap
{
    public class LdapConstraints
    {
        /// <summary>
        /// Client-side time limit of an operation, in milliseconds. 0 means no limit.
        /// </summary>
        public int TimeLimit { get; set; }

        public bool ReferralFollowing { get; set; }
    }
}
