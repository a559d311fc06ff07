/*
 * Recognizes server strings of the form organization@alias whose alias is a known cloud alias, and
 * extracts the organization part. Every query goes through TrySplit, which splits at the last '@'
 * and matches the suffix against Aliases ignoring case. TryGetOrganization then narrows the match
 * to one alias. BuildFullyQualifiedName joins the two parts without checking them.
 */
using System;

namespace PlasticPipe
{
    /// <summary>
    /// Server names that stand for the cloud server itself. A cloud server is written
    /// "organization@alias": "@cloud" carries the organization id, "@unity" its slug.
    /// </summary>
    public static class CloudServer
    {
        /// <summary>
        /// TrySplit tries these entries in order and reports the matching entry, in this casing, as
        /// the alias rather than the caller's text.
        /// </summary>
        public static readonly string[] Aliases = { "cloud", "unity" };

        public static bool IsCloudServer(string server)
        {
            string organization;
            string alias;
            return TrySplit(server, out organization, out alias);
        }

        /// <summary>
        /// "org@cloud" gives "org"; a server that isn't a cloud one is returned as it is.
        /// </summary>
        public static string GetOrganizationName(string server)
        {
            string organization;
            string alias;
            if (!TrySplit(server, out organization, out alias))
                return server;

            return organization;
        }

        public static bool TryGetUnitySlug(string server, out string unitySlug)
        {
            return TryGetOrganization(server, UNITY_ALIAS, out unitySlug);
        }

        public static bool TryGetGenesisOrgId(string server, out string genesisOrgId)
        {
            return TryGetOrganization(server, CLOUD_ALIAS, out genesisOrgId);
        }

        public static string BuildFullyQualifiedName(string organization, string alias)
        {
            return organization + "@" + alias;
        }

        static bool TryGetOrganization(string server, string wantedAlias, out string organization)
        {
            string alias;
            if (TrySplit(server, out organization, out alias) &&
                alias.Equals(wantedAlias, StringComparison.InvariantCultureIgnoreCase))
                return true;

            // TrySplit may have filled organization for a server with the other alias, so it is
            // cleared and every false result leaves it null.
            organization = null;
            return false;
        }

        static bool TrySplit(string server, out string organization, out string alias)
        {
            organization = null;
            alias = null;

            if (string.IsNullOrEmpty(server))
                return false;

            // Splitting at the last '@' lets the organization itself contain '@': "a@b@cloud"
            // gives organization "a@b" and host "cloud".
            int separator = server.LastIndexOf('@');
            // Rejects no '@' at all (-1), a leading '@' such as "@cloud" (empty organization) and
            // a trailing '@' (empty host).
            if (separator <= 0 || separator == server.Length - 1)
                return false;

            string host = server.Substring(separator + 1);
            foreach (string knownAlias in Aliases)
            {
                if (!host.Equals(knownAlias, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                organization = server.Substring(0, separator);
                alias = knownAlias;
                return true;
            }

            return false;
        }

        const string CLOUD_ALIAS = "cloud";
        const string UNITY_ALIAS = "unity";
    }
}
