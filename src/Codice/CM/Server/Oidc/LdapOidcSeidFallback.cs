/*
 * Supplies OIDC user and group identity lookups from an LDAP directory and puts caches in front of
 * the directory queries. TryBuild creates an instance only when the security config parses into
 * LDAP parameters with a server type and server.conf holds LDAP fallback settings; otherwise it
 * returns null. User lookups first consult a display-name cache indexed both by SEID data and by
 * display name, then fall back to the LDAP query and write any user result back. That cache loads
 * lazily from a versioned binary file in the config folder, and every change rewrites the file.
 * Each SEID's group memberships are kept in memory until ClearCaches empties both caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server.LdapProvider;
using Codice.CM.SEIDInfo;
using Codice.LogWrapper;

namespace Codice.CM.Server.Oidc
{
    internal sealed class LdapOidcSeidFallback : IOidcSeidFallback
    {
        /// <summary>
        /// Each missing piece of configuration yields null instead of an exception, so callers
        /// treat null as "no LDAP fallback".
        /// </summary>
        internal static IOidcSeidFallback TryBuild(ServerConf serverConf)
        {
            string securityConfig = serverConf.GetSecurityConfig();
            if (string.IsNullOrEmpty(securityConfig))
                return null;

            if (!TryParseLdapParameters.TryFromSecurityConfigString(securityConfig, out LdapParameters ldapParameters))
                return null;

            if (string.IsNullOrEmpty(ldapParameters.typeOfServer))
                return null;

            // If we have LDAP parameters these settings should be available in our case
            OidcSettings oidcSettings = serverConf.GetServerConfigData().OidcSettings;
            OidcSettings.LdapSeidFallbackSettings fallbackSettings = oidcSettings?.LdapFallbackSettings;
            if (oidcSettings == null || fallbackSettings == null)
            {
                mLog.Warn($"SecurityConfig contains valid LDAP parameters but no OidcSettings.LdapFallbackSettings were found in server.conf");
                return null;
            }

            // Cached display names are kept for at most 56 days, both in memory lookups and in the
            // file.
            string diskFilePath = Path.Combine(ServerPath.GetConfigFolder(), "userdisplaynamecache.dat");
            UserDisplayNameCache userDisplayNameCache = new UserDisplayNameCache(diskFilePath, TimeSpan.FromDays(56));

            // Takes connection options from the LDAP settings and attribute names and filters from
            // the OIDC fallback settings.
            LdapQuery.Settings queryConfig = BuildLdapQuerySettings(serverConf.GetLdapSettings(), fallbackSettings, oidcSettings.IsSubClaimCaseSensitive);
            ILdapQuery ldapQuery = new LdapQuery(ldapParameters, queryConfig);
            return new LdapOidcSeidFallback(userDisplayNameCache, ldapQuery, serverConf.GetTokenExpiration());
        }

        private static LdapQuery.Settings BuildLdapQuerySettings(
            LdapSettings ldapSettings,
            OidcSettings.LdapSeidFallbackSettings fallbackSettings,
            bool isSubClaimCaseSensitive)
        {
            // TimeoutSeconds becomes a TimeSpan, so 30 gives a 30-second timeout. User ids are
            // lowercased only when the sub claim is case-insensitive, and group ids are never
            // lowercased.
            return new LdapQuery.Settings
            {
                UseStartTls = ldapSettings.UseStartTLS,
                Timeout = TimeSpan.FromSeconds(ldapSettings.TimeoutSeconds),
                UserIdAttribute = fallbackSettings.UserIdAttribute,
                UseLowerInvariantUserId = !isSubClaimCaseSensitive,
                UserDisplayNameAttribute = fallbackSettings.UserDisplayNameAttribute,
                GroupIdAttribute = fallbackSettings.GroupIdAttribute,
                UseLowerInvariantGroupId = false,
                GroupDisplayNameAttribute = fallbackSettings.GroupDisplayNameAttribute,
                EntryByIdFilter = fallbackSettings.EntryByIdFilter,
                UserByIdFilter = fallbackSettings.UserByIdFilter,
                GroupByIdFilter = fallbackSettings.GroupByIdFilter,
                AllUsersFilter = fallbackSettings.AllUsersFilter,
                UsersByPatternFilter = fallbackSettings.UsersByPatternFilter,
                UserByDisplayNameFilter = fallbackSettings.UserByDisplayNameFilter,
                AllGroupsFilter = fallbackSettings.AllGroupsFilter,
                GroupsByPatternFilter = fallbackSettings.GroupsByPatternFilter,
                GroupByDisplayNameFilter = fallbackSettings.GroupByDisplayNameFilter,
                GroupsByMemberDnFilter = fallbackSettings.GroupsByMemberDnFilter,
            };
        }

        internal LdapOidcSeidFallback(
            UserDisplayNameCache cache,
            ILdapQuery ldapQuery,
            TimeSpan plasticTokenExpiration)
        {
            mUserDisplayNameCache = cache;
            // This dictionary has no expiry; an entry stays until ClearCaches runs.
            mGroupsByMemberCache = new Dictionary<SEID, SEID[]>();
            mGroupsByMemberCacheLock = new object();
            mLdapQuery = ldapQuery;
            mPlasticTokenExpiration = plasticTokenExpiration;
        }

        void IOidcSeidFallback.AddOrUpdateKnownName(string seidData, string displayName)
        {
            mUserDisplayNameCache.AddOrUpdate(seidData, displayName, DateTimeOffset.UtcNow);
        }

        bool IOidcSeidFallback.IsKnownGroup(SEID seid)
        {
            // Group checks bypass the display-name cache and always query LDAP.
            return seid != null && mLdapQuery.IsKnownSeid(seid, out _);
        }

        bool IOidcSeidFallback.IsKnownUser(SEID seid)
        {
            if (seid == null)
                return false;

            // First, check if the SEID is still in the cache and still valid
            DateTimeOffset utcNow = DateTimeOffset.UtcNow;
            // A cache hit counts only within the token expiration, not the cache's 56-day age.
            // With a 1-hour expiration, a SEID seen 30 minutes ago returns true without LDAP, but
            // one seen 2 hours ago triggers an LDAP query.
            if (mUserDisplayNameCache.TryGetLastTimeSeidSeen(seid.Data, utcNow, out DateTimeOffset lastTimeSeen)
                && utcNow - lastTimeSeen <= mPlasticTokenExpiration)
            {
                return true;
            }

            // Ask to LDAP server if the user exists
            if (!mLdapQuery.IsKnownSeid(seid, out SecurityMember securityMember))
                return false;

            // We have the SEID so we can also save its display name to cache
            mUserDisplayNameCache.AddOrUpdate(seid.Data, securityMember.Name, DateTimeOffset.UtcNow);
            // The LDAP hit has just stamped the entry with the current time, so checks within the
            // next expiration window are answered from the cache.
            return true;
        }

        SEID[] IOidcSeidFallback.GetSeidGroups(SEID seid)
        {
            // The lock is released during the LDAP query, so a slow directory does not block other
            // lookups. Two threads missing the same SEID may both query, and the later write wins.
            lock (mGroupsByMemberCacheLock)
            {
                if (mGroupsByMemberCache.TryGetValue(seid, out SEID[] cachedResult))
                    return cachedResult;
            }

            SEID[] foundGroups = mLdapQuery.GetSeidGroups(seid);

            lock (mGroupsByMemberCacheLock)
            {
                // The query's result is stored as is and served for this SEID until the caches are
                // cleared.
                mGroupsByMemberCache[seid] = foundGroups;
            }

            return foundGroups;
        }

        SEID IOidcSeidFallback.GetSeidFromName(string name, bool isGroup)
        {
            // Only user names are looked up in the cache, and that lookup is case-insensitive;
            // group names always go to LDAP.
            if (!isGroup
                && mUserDisplayNameCache.TryGetByDisplayName(name, DateTimeOffset.UtcNow, out string foundSeidData))
            {
                return new SEID(foundSeidData, false);
            }

            SEID querySeid = mLdapQuery.GetSeidFromName(name, isGroup);

            // Only user results are cached, with the caller's name recorded as the display name.
            if (querySeid != null && !querySeid.IsGroup)
            {
                mUserDisplayNameCache.AddOrUpdate(querySeid.Data, name, DateTimeOffset.UtcNow);
            }

            return querySeid;
        }

        string IOidcSeidFallback.GetNameFromSeid(SEID seid)
        {
            // Easy scenario: the SEID represents a group (so it already contains the group name)
            if (seid.IsGroup)
                return seid.Data;

            // Hard scenario: the SEID represents an user (so we need to fetch its name)

            // Try to get it from the cache first
            if (mUserDisplayNameCache.TryGetBySeidData(seid.Data, DateTimeOffset.UtcNow, out string foundName))
            {
                // A cached name is returned only while its entry is younger than the cache's
                // maximum age.
                return foundName;
            }

            // Not in cache, ask the LDAP server
            foundName = mLdapQuery.GetNameFromSeid(seid);
            // A null or empty name from LDAP is not cached, so the next call queries LDAP again.
            if (!string.IsNullOrEmpty(foundName) && !seid.IsGroup)
            {
                mUserDisplayNameCache.AddOrUpdate(seid.Data, foundName, DateTimeOffset.UtcNow);
            }

            return foundName;
        }

        SecurityMember[] IOidcSeidFallback.GetSecurityMembers(string pattern)
        {
            return mLdapQuery.GetSecurityMembers(pattern);
        }

        SecurityMember[] IOidcSeidFallback.GetUsers(string pattern)
        {
            return mLdapQuery.GetUsers(pattern);
        }

        SecurityMember[] IOidcSeidFallback.GetGroups(string pattern)
        {
            return mLdapQuery.GetGroups(pattern);
        }

        SecurityMember[] IOidcSeidFallback.GetGroupMembers(string name)
        {
            return mLdapQuery.GetGroupMembers(name);
        }

        SecurityMember IOidcSeidFallback.GetSecurityMemberFromName(string name)
        {
            return mLdapQuery.GetSecurityMemberFromName(name);
        }

        void IOidcSeidFallback.ClearCaches()
        {
            mLog.Debug("Clearing OIDC SEID fallback caches");

            // Clearing the display-name cache also rewrites its backing file, so the clear
            // survives a restart.
            lock (mGroupsByMemberCacheLock)
            {
                mGroupsByMemberCache.Clear();
            }

            mUserDisplayNameCache.Clear();
        }

        private readonly UserDisplayNameCache mUserDisplayNameCache;

        private readonly Dictionary<SEID, SEID[]> mGroupsByMemberCache;
        private readonly object mGroupsByMemberCacheLock;

        private readonly ILdapQuery mLdapQuery;
        private readonly TimeSpan mPlasticTokenExpiration;

        private static readonly ILog mLog = LogManager.GetLogger("OIDC");

        /// <summary>
        /// Keeps two case-insensitive indexes that share the same Entry objects, and one lock
        /// guards both indexes as well as the lazy file load.
        /// </summary>
        internal class UserDisplayNameCache
        {
            private class Entry
            {
                internal readonly string SeidData;

                internal readonly string DisplayName;

                internal readonly DateTimeOffset LastUpdated;

                internal Entry(string seidData, string displayName, DateTimeOffset lastUpdated)
                {
                    SeidData = seidData;
                    DisplayName = displayName;
                    LastUpdated = lastUpdated;
                }

                /// <summary>
                /// File record layout is the SEID data string, then the display-name string, then
                /// the Unix time in whole seconds, so sub-second precision is lost on reload.
                /// </summary>
                internal static void ToWriter(Entry entry, PlasticBinaryWriter writer)
                {
                    writer.WriteString(entry.SeidData);
                    writer.WriteString(entry.DisplayName);
                    writer.WriteInt64(entry.LastUpdated.ToUnixTimeSeconds());
                }

                internal static Entry FromReader(PlasticBinaryReader reader)
                {
                    return new Entry(
                        reader.ReadString(),
                        reader.ReadString(),
                        DateTimeOffset.FromUnixTimeSeconds(reader.ReadInt64()));
                }
            }

            private readonly Dictionary<string, Entry> mIndexedBySeid;
            private readonly Dictionary<string, Entry> mIndexedByName;

            private readonly TimeSpan mMaxEntryAge;

            private readonly string mFilePath;

            /// <summary>
            /// Initialize checks and sets this only while holding mSyncLock, so the file is read at
            /// most once per instance.
            /// </summary>
            private volatile bool mIsInitialized;
            private readonly object mSyncLock = new object();

            internal UserDisplayNameCache(string filePath, TimeSpan maxEntryAge)
            {
                mIndexedByName = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
                mIndexedBySeid = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

                mFilePath = filePath;
                mMaxEntryAge = maxEntryAge;
            }

            /// <summary>
            /// Null or empty input is ignored and never reaches either index or the file.
            /// </summary>
            internal void AddOrUpdate(string seid, string name, DateTimeOffset utcNow)
            {
                if (string.IsNullOrEmpty(seid) || string.IsNullOrEmpty(name))
                    return;

                lock (mSyncLock)
                {
                    Initialize(utcNow);
                    Entry newEntry = new Entry(seid, name, utcNow);
                    // Replacing a SEID's entry under a new name leaves the old name still keyed to
                    // the previous entry in the by-name index. On the next reload that key is
                    // gone, because Persist writes only the by-SEID values.
                    mIndexedBySeid[seid] = newEntry;
                    mIndexedByName[name] = newEntry;

                    // Each add rewrites the whole file while holding the lock.
                    Persist(utcNow);
                }
            }

            internal bool TryGetByDisplayName(string displayName, DateTimeOffset utcNow, out string seidData)
            {
                lock (mSyncLock)
                {
                    Initialize(utcNow);

                    if (!mIndexedByName.TryGetValue(displayName, out Entry entry))
                    {
                        seidData = null;
                        return false;
                    }

                    // Example: with a 56-day limit, an entry updated 57 days ago is a miss even
                    // though it is still held in memory.
                    if (utcNow - entry.LastUpdated <= mMaxEntryAge)
                    {
                        seidData = entry.SeidData;
                        return true;
                    }

                    seidData = null;
                    return false;
                }
            }

            internal bool TryGetBySeidData(string seidData, DateTimeOffset utcNow, out string displayName)
            {
                lock (mSyncLock)
                {
                    Initialize(utcNow);

                    if (!mIndexedBySeid.TryGetValue(seidData, out Entry entry))
                    {
                        displayName = null;
                        return false;
                    }

                    if (utcNow - entry.LastUpdated <= mMaxEntryAge)
                    {
                        displayName = entry.DisplayName;
                        return true;
                    }

                    displayName = null;
                    return false;
                }
            }

            internal bool TryGetLastTimeSeidSeen(string seidData, DateTimeOffset utcNow, out DateTimeOffset lastSeen)
            {
                lock (mSyncLock)
                {
                    Initialize(utcNow);

                    if (!mIndexedBySeid.TryGetValue(seidData, out Entry entry))
                    {
                        lastSeen = DateTimeOffset.MinValue;
                        return false;
                    }

                    // NOTE: Don't consider invalidation on value here
                    //       Some of our use cases might want to access invalidated values,
                    //       so it's up to them to choose what to do with that

                    lastSeen = entry.LastUpdated;
                    return true;
                }
            }

            /// <summary>
            /// Uses the same age test as TryGetBySeidData but reports only presence.
            /// </summary>
            internal bool ContainsSeid(string seidData, DateTimeOffset utcNow)
            {
                lock (mSyncLock)
                {
                    Initialize(utcNow);

                    if (!mIndexedBySeid.TryGetValue(seidData, out Entry entry))
                        return false;

                    return utcNow - entry.LastUpdated <= mMaxEntryAge;
                }
            }

            internal void Clear()
            {
                lock (mSyncLock)
                {
                    mIndexedByName.Clear();
                    mIndexedBySeid.Clear();

                    // Both indexes are empty at this point, so the file gets the version byte and
                    // a zero count whatever timestamp is passed.
                    Persist(DateTimeOffset.MaxValue);
                }
            }

            private void Initialize(DateTimeOffset utcNow)
            {
                if (mIsInitialized)
                    return;

                // Without a path, the cache lives only in memory and Persist does nothing.
                if (string.IsNullOrEmpty(mFilePath))
                {
                    mLog.Warn("No backing file set for SeidDisplayNameCache. " +
                              "The contents will not be persisted when the Plastic SCM server shuts down.");

                    mIsInitialized = true;
                    return;
                }

                if (!File.Exists(mFilePath))
                {
                    mIsInitialized = true;
                    return;
                }

                try
                {
                    using (FileStream fileStream = new FileStream(mFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        PlasticBinaryReader reader = new PlasticBinaryReader(fileStream);

                        byte version = reader.ReadByte();
                        // Only format version 0 is understood; any other value throws, and the
                        // catch below handles it.
                        if (version != 0)
                            throw new Exception("Unsupported version");

                        int numberOfEntries = reader.ReadInt32();
                        for (int i = 0; i < numberOfEntries; ++i)
                        {
                            Entry entry = Entry.FromReader(reader);
                            // Expired entries are dropped on load rather than kept until the next
                            // write.
                            if (utcNow - entry.LastUpdated > mMaxEntryAge)
                                continue;

                            // TryAdd so that it doesn't throw if an entry with the same key already exists
                            mIndexedBySeid.TryAdd(entry.SeidData, entry);
                            mIndexedByName.TryAdd(entry.DisplayName, entry);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Entries read before the failure stay loaded. Because the finally sets the
                    // flag, the file is not read again, and the next Persist overwrites it with
                    // what is in memory.
                    mLog.ErrorFormat("Could not read NameDisplayNameCache from '{0}', leaving uninitialized: {1}", mFilePath, ex.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                }
                finally
                {
                    mIsInitialized = true;
                }
            }

            private void Persist(DateTimeOffset utcNow)
            {
                if (string.IsNullOrEmpty(mFilePath))
                    return;

                // The entries are taken from the by-SEID index.
                List<Entry> validEntries = mIndexedBySeid.Values
                    .Where(entry => utcNow - entry.LastUpdated <= mMaxEntryAge)
                    .ToList();

                // Entries past the age limit stay in the dictionaries but are left out of the
                // file.
                try
                {
                    // FileMode.Create truncates any existing file, so a shorter list leaves no
                    // stale trailing records.
                    using (FileStream fileStream = new FileStream(mFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        PlasticBinaryWriter writer = new PlasticBinaryWriter(fileStream);

                        writer.WriteByte(0); // Version
                        writer.WriteInt32(validEntries.Count);

                        foreach (Entry entry in validEntries)
                        {
                            Entry.ToWriter(entry, writer);
                        }

                        writer.Flush();
                    }
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Could not write UserDisplayNameCache to '{0}', contents will be lost: {1}", mFilePath, ex.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                    // Deleting a possibly half-written file means the next load finds no file
                    // instead of a truncated one, and a failing delete is ignored.
                    if (File.Exists(mFilePath))
                    {
                        // Delete the file in case there's a partial version of it that's now corrupt
                        try
                        {
                            File.Delete(mFilePath);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }
}
