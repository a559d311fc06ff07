/*
 * Remembers, for the whole process, which alias a certificate host name may appear under once the
 * user has accepted the mismatch. All access goes through a lock around a single lazily created
 * instance. That instance is seeded with one fixed host-alias pair and with this machine's name
 * mapped to "localhost". Host keys and aliases are compared ignoring case, and a pair already
 * present is not added again.
 */
using System;
using System.Collections.Generic;

namespace PlasticPipe.Certificates
{
    public class HostAliasesAcceptedByUser
    {
        /// <summary>
        /// Maps a host name to its accepted aliases. Lookups are one-way: accepting alias "b" for
        /// host "a" does not accept "a" for host "b".
        /// </summary>
        Dictionary<string, IList<string>> mAcceptedHostAliases =
            new Dictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase);

        static object mSyncLock = new object();
        static HostAliasesAcceptedByUser mInstance;

        internal static bool IsAlreadyAccepted(string host, string alias)
        {
            lock(mSyncLock)
            {
                return Get().IsAccepted(host, alias);
            }
        }

        public static void Add(string host, string alias)
        {
            lock(mSyncLock)
            {
                Get().AddAlias(host, alias);
            }
        }

        /// <summary>
        /// Only call this while holding mSyncLock, since nothing else guards the lazy creation;
        /// both public entry points take the lock first.
        /// </summary>
        static HostAliasesAcceptedByUser Get()
        {
            if (mInstance == null)
            {
                mInstance = new HostAliasesAcceptedByUser();
                mInstance.AddAlias("hub.vendor.example", "backend-vendor.example");
                mInstance.AddAlias(Environment.MachineName, "localhost");
            }

            return mInstance;
        }

        bool IsAccepted(string host, string alias)
        {
            IList<string> aliases;
            if (!mAcceptedHostAliases.TryGetValue(host, out aliases))
                return false;

            return ContainsAlias(alias, aliases);
        }

        void AddAlias(string host, string alias)
        {
            IList<string> aliases;
            if (!mAcceptedHostAliases.TryGetValue(host, out aliases))
            {
                aliases = new List<string>();
                mAcceptedHostAliases.Add(host, aliases);
            }

            if (ContainsAlias(alias, aliases))
                return;

            aliases.Add(alias);
        }

        static bool ContainsAlias(string alias, IList<string> hostAliases)
        {
            foreach (string current in hostAliases)
            {
                if (current.Equals(alias, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
