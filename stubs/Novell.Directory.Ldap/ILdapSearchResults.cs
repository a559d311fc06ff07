// Stand-in for Novell.Directory.Ldap.ILdapSearchResults (the Novell LDAP library is not served on
// NuGet): the entries of a search, read one by one.
namespace Novell.Directory.Ldap
{
    public interface ILdapSearchResults
    {
        /// <summary>
        /// Entries not read yet.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// True while an entry, or an error that ended the search, is still to be read.
        /// </summary>
        bool HasMore();

        /// <summary>
        /// The next entry, or null when there are none left. An error that ended the search
        /// (such as a size limit) is thrown once the entries received before it are read.
        /// </summary>
        LdapEntry Next();
    }
}
