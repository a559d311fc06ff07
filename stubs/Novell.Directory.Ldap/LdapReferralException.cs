// Stand-in for Novell.Directory.Ldap.LdapReferralException (the Novell LDAP library is not served
// on NuGet): a search result that is a referral to another server.
using System;

namespace Novell.Directory.Ldap
{
    public class LdapReferralException : LdapException
    {
        public LdapReferralException(string message, string serverMessage, Exception rootException)
            : base(message, REFERRAL, serverMessage, rootException)
        {
        }

        const int REFERRAL = 10;
    }
}
