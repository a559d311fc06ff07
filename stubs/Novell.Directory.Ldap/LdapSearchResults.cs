// Stand-in for the search results of Novell.Directory.Ldap (the Novell LDAP library is not served
// on NuGet): the entries a System.DirectoryServices.Protocols search returned.
using System.Collections.Generic;

namespace Novell.Directory.Ldap
{
    internal class LdapSearchResults : ILdapSearchResults
    {
        internal LdapSearchResults(List<LdapEntry> entries, LdapException pendingError)
        {
            mEntries = new Queue<LdapEntry>(entries);
            mPendingError = pendingError;
        }

        public int Count { get { return mEntries.Count; } }

        public bool HasMore()
        {
            return mEntries.Count > 0 || mPendingError != null;
        }

        public LdapEntry Next()
        {
            if (mEntries.Count > 0)
                return mEntries.Dequeue();

            if (mPendingError == null)
                return null;

            LdapException error = mPendingError;
            mPendingError = null;
            throw error;
        }

        readonly Queue<LdapEntry> mEntries;
        LdapException mPendingError;
    }
}
