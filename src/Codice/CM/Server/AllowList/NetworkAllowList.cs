/*
 * Decides whether a client address and user may connect to an organization, using a
 * per-organization cache of rules read through StoreNetworkAllowList. Allowed resolves the
 * organization id, finds or builds a CacheEntry, then lets HandleReloadEveryNSeconds re-read the
 * file once the reload interval has passed and the watcher reports a change. mCache is locked only
 * around dictionary access, and each CacheEntry is locked while it is reloaded. An empty rule list
 * allows everyone; otherwise access needs a rule whose address prefix matches and whose users
 * include the caller, or which lists no users.
 */
using System;
using System.IO;
using System.Linq;
using Codice.CM.Server.Cloud;
using Codice.LogWrapper;
using static PlasticPipe.PlasticProtocol.Server.ConnectionFromClient;

namespace Codice.CM.Server.AllowList
{
    public class NetworkAllowList : ICheckNetworkAllowList
    {
        public NetworkAllowList(
            IGetOrganizationId getOrganizationId,
            StoreNetworkAllowList storeNetworkAllowList,
            int secondsToReloadNetworkAllowList)
        {
            mGetOrganizationId = getOrganizationId;
            mStoreNetworkAllowList = storeNetworkAllowList;
            mSecondsToReloadNetworkAllowList = secondsToReloadNetworkAllowList;
        }

        /// <summary>
        /// Rules are tried in file order and the first one that admits the caller returns true; a
        /// rule whose address matches but whose users do not contain the caller does not stop the
        /// search, so a later rule can still allow it.
        /// </summary>
        bool ICheckNetworkAllowList.Allowed(string clientAddress, string user, string organization)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(mGetOrganizationId, organization);

            CacheEntry cacheEntry;
            bool found;

            // First look up the cache, holding the lock only for the lookup
            lock (mCache)
            {
                found = mCache.TryGetValue(orgId, out cacheEntry);
            }

            // Two threads can both miss here. CreateCacheEntry checks again under the lock, so
            // only the first entry is stored and both callers end up with that same object.
            if (found == false)
            {
                // Otherwise create the cache entry
                cacheEntry = CreateCacheEntry(mStoreNetworkAllowList, mCache, orgId);

                LogCacheEntry(organization, cacheEntry);
            }

            // Runs on every call, including right after creation; a new entry's LastCheck is now,
            // so with a positive interval this returns at once.
            HandleReloadEveryNSeconds(organization,
                mStoreNetworkAllowList,
                cacheEntry,
                mSecondsToReloadNetworkAllowList);

            // No rules, such as when the file is missing or was deleted, means no restriction.
            if (cacheEntry.AllowList.Count == 0)
                return true;

            foreach (AllowListEntry allowListEntry in cacheEntry.AllowList)
            {
                if (MatchesAddress(clientAddress, allowListEntry.IPAddress))
                {
                    // Once the address matches, a null or empty user, or a rule with no users, is
                    // enough to allow.
                    if (string.IsNullOrEmpty(user) || allowListEntry.Users.Count <= 0)
                    {
                        return true;
                    }

                    foreach (string allowListUser in allowListEntry.Users)
                    {
                        // User names are compared case-insensitively, so "User1" matches a rule
                        // listing "user1".
                        if (string.Compare(allowListUser, user, StringComparison.OrdinalIgnoreCase) == 0)
                            return true;
                    }
                }
            }

            // No rule admitted this address and user pair.
            return false;
        }

        static bool MatchesAddress(string clientAddress, string allowedAddress)
        {
            if (!clientAddress.StartsWith(allowedAddress))
                return false;

            if (clientAddress.Length == allowedAddress.Length || allowedAddress.Length == 0)
                return true;

            // A rule ending in '.' or ':' already marks a boundary, so the following character
            // does not matter.
            char last = allowedAddress[allowedAddress.Length - 1];
            if (last == '.' || last == ':')
                return true;

            // Here the client address is strictly longer than the rule, so this index is in range.
            char next = clientAddress[allowedAddress.Length];
            return next == '.' || next == ':';
        }

        /// <summary>
        /// The file is parsed outside the cache lock so disk reads do not block lookups for other
        /// organizations. Under the lock the cache is checked again, and if another thread stored
        /// an entry first, that entry is returned and the list read here is dropped.
        /// </summary>
        static CacheEntry CreateCacheEntry(
            StoreNetworkAllowList store,
            System.Collections.Generic.Dictionary<uint, CacheEntry> cache,
            uint orgId)
        {
            string configFile = store.GetOrganizationConfigFile(orgId);
            CacheEntry cacheEntry;

            // When the configFile does not exist, there is nothing to load before taking the lock
            if (!File.Exists(configFile))
            {
                lock (cache)
                {
                    if (cache.TryGetValue(orgId, out cacheEntry))
                    {
                        return cacheEntry;
                    }

                    cacheEntry = CacheEntry.ForNonExistingFile(orgId, configFile);
                    cache.Add(orgId, cacheEntry);
                    return cacheEntry;
                }
            }

            // Otherwise, we first have to load it from disk (and we check before if we have it again)
            System.Collections.Generic.List<AllowListEntry> allowList = store.Get(orgId);

            lock (cache)
            {
                if (cache.TryGetValue(orgId, out cacheEntry))
                {
                    return cacheEntry;
                }

                cacheEntry = CacheEntry.ForExistingFile(orgId, configFile, allowList);
                cache.Add(orgId, cacheEntry);
                return cacheEntry;
            }
        }

        /// <summary>
        /// Locking the entry lets one thread at a time run the reload check. Example with seconds =
        /// 30: a check 10 s after LastCheck returns at once; at 45 s LastCheck is reset and the
        /// watcher is asked whether the file changed.
        /// </summary>
        static void HandleReloadEveryNSeconds(
            string organization,
            StoreNetworkAllowList store,
            CacheEntry cacheEntry,
            int seconds)
        {
            lock (cacheEntry)
            {
                // Only if the time that passed since the last check is bigger than the reload threshold
                if ((DateTime.Now - cacheEntry.LastCheck).TotalSeconds < seconds)
                    return;

                // LastCheck is reset before asking the watcher, so an unchanged file is not
                // checked again until another full interval has passed.
                cacheEntry.UpdateLastCheck();

                // The allowlist has not changed since the last time we asked
                if (!cacheEntry.Watcher.Changed(out string _))
                    return;

                // The file was changed by being removed, so the rules are emptied, which allows
                // everyone from then on.
                if (!cacheEntry.Watcher.Exists())
                {
                    cacheEntry.CleanList();
                    mLog.InfoFormat("{0}. allowlist is now empty", organization);
                    return;
                }

                // Otherwise, load and update it
                System.Collections.Generic.List<AllowListEntry> allowList = store.Get(cacheEntry.OrgId);
                // The new list replaces the reference, unlike CleanList, which empties the
                // existing list object.
                cacheEntry.UpdateList(allowList);

                LogCacheEntry(organization, cacheEntry);
            }
        }

        /// <summary>
        /// Nothing is logged for an empty list. Each rule is logged as "address -&gt; users", with
        /// the users joined by spaces, e.g. "10.1.2 -&gt; user1 user2".
        /// </summary>
        static void LogCacheEntry(string organization, CacheEntry cacheEntry)
        {
            if (cacheEntry.AllowList.Count == 0)
                return;

            mLog.InfoFormat("{0}. allowlist rules: ", organization);

            foreach (AllowListEntry entry in cacheEntry.AllowList)
            {
                string users = string.Empty;

                // Aggregate throws on an empty sequence, so rules without users keep the empty
                // string.
                if (entry.Users.Count > 0)
                {
                    users = entry.Users.Aggregate((i, j) => i + " " + j);
                }

                mLog.InfoFormat("{0}. allowlist entry: {1} -> {2}", organization, entry.IPAddress, users);
            }
        }

        /// <summary>
        /// Per-organization cache state: the rule list, when the reload check last ran, and the
        /// watcher on the config file. Both factories set LastCheck to now and initialize the
        /// watcher on the given path.
        /// </summary>
        private class CacheEntry
        {
            internal uint OrgId { get { return mOrgId; } }
            internal DateTime LastCheck { get { return mLastCheck; } }
            internal WatchConfFileChanges Watcher { get { return mWatcher; } }
            internal System.Collections.Generic.List<AllowListEntry> AllowList { get { return mAllowList; } }

            internal static CacheEntry ForNonExistingFile(uint orgId, string configFile)
            {
                CacheEntry entry = new CacheEntry();
                entry.mOrgId = orgId;
                entry.mLastCheck = DateTime.Now;
                entry.mWatcher = new WatchConfFileChanges();
                entry.mWatcher.Init(configFile);
                entry.mAllowList = new System.Collections.Generic.List<AllowListEntry>();
                return entry;
            }

            internal static CacheEntry ForExistingFile(
                uint orgId, string configFile,
                System.Collections.Generic.List<AllowListEntry> list)
            {
                CacheEntry entry = new CacheEntry();
                entry.mOrgId = orgId;
                entry.mLastCheck = DateTime.Now;
                entry.mWatcher = new WatchConfFileChanges();
                entry.mWatcher.Init(configFile);
                entry.mAllowList = list;
                return entry;
            }

            internal void UpdateLastCheck()
            {
                mLastCheck = DateTime.Now;
            }

            internal void CleanList()
            {
                mAllowList.Clear();
            }

            internal void UpdateList(System.Collections.Generic.List<AllowListEntry> newList)
            {
                mAllowList = newList;
            }

            uint mOrgId;
            DateTime mLastCheck;
            WatchConfFileChanges mWatcher;
            System.Collections.Generic.List<AllowListEntry> mAllowList;
        }

        /// <summary>
        /// Keyed by organization id and guarded by locking the dictionary itself; entries are added
        /// but never removed.
        /// </summary>
        System.Collections.Generic.Dictionary<uint, CacheEntry> mCache =
            new System.Collections.Generic.Dictionary<uint, CacheEntry>();

        readonly IGetOrganizationId mGetOrganizationId;
        readonly StoreNetworkAllowList mStoreNetworkAllowList;
        readonly int mSecondsToReloadNetworkAllowList;

        private static readonly ILog mLog = LogManager.GetLogger("networkallowlist");
    }
}
