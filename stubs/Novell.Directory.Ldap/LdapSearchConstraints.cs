// Stand-in for Novell.Directory.Ldap.LdapSearchConstraints (the Novell LDAP library is not served
// on NuGet): the search limits that LdapConnection.Search hands on to a SearchRequest.
namespace Novell.Directory.Ldap
{
    public class LdapSearchConstraints : LdapConstraints
    {
        /// <summary>
        /// Most entries the server returns. 0 means no limit.
        /// </summary>
        public int MaxResults { get; set; } = 1000;

        /// <summary>
        /// Entries asked for per page. Above 1 the search is paged.
        /// </summary>
        public int BatchSize { get; set; } = 1;

        /// <summary>
        /// Server-side time limit of a search, in seconds. 0 means no limit.
        /// </summary>
        public int ServerTimeLimit { get; set; }
    }
}
