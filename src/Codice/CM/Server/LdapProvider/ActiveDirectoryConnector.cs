/*
 * Wraps a single shared LDAP or Active Directory connection to answer security questions: whether
 * a SEID exists, user and group searches, the groups a SEID belongs to (followed transitively),
 * group members, SID/name translation, and credential checks. Settings come from the server
 * configuration and from the security config string given to the constructor. Every call that uses
 * the connection holds the static mConnectionLock, so LDAP traffic from all instances runs one
 * call at a time. Group lookups are memoized per SEID in mGroupsCache, and Active Directory
 * SID/name pairs in mActiveDirectorySidCache. Refresh clears the group cache and rebuilds the SID
 * cache by resolving every known SID again.
 */
using System;
using System.Collections.Generic;
using static System.Environment;

using Novell.Directory.Ldap;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.LdapProvider
{
    public class ActiveDirectoryConnector
    {
        /// <summary>
        /// Reads the LDAP settings once and keeps them for the life of the instance, so later
        /// configuration changes are not seen until a new connector is built. The connection object
        /// is created here and used through mConnection.Get() by the other methods. Two constraint
        /// sets are prepared: mSearchConstraints, used for user, group and member searches, also
        /// sets result count and batch size; mTimeoutConstraint, used for SEID, SID and credential
        /// lookups, carries only the time limit.
        /// </summary>
        public ActiveDirectoryConnector(string config)
        {
            mSettings = ServerConf.Get().GetLdapSettings();
            mConnectionSettings = LdapConnectionSettings.BuildFromLdapParameters(
                Codice.CM.SEIDInfo.ConvertLdapParameter.FromSecurityConfigString(config), mSettings.UseStartTLS);
            mConnection = new CleanLdapConnection(mConnectionSettings);
            
            mLog.InfoFormat(
                "Ldap UserDisplayNameAttribute configured to '{0}'", mSettings.UserDisplayNameAttribute);
            // The configuration is in seconds and the constraint wants milliseconds, so a
            // TimeoutSeconds of 30 becomes a TimeLimit of 30000.
            int timeoutMilliseconds = mSettings.TimeoutSeconds * 1000;
            mLog.InfoFormat("Ldap timeout configured to {0} ms", timeoutMilliseconds);
            
            mSearchConstraints = new LdapSearchConstraints();
            mSearchConstraints.MaxResults = 0;
            mSearchConstraints.BatchSize = 100;
            mSearchConstraints.TimeLimit = timeoutMilliseconds;

            mTimeoutConstraint = new LdapSearchConstraints();
            mTimeoutConstraint.TimeLimit = timeoutMilliseconds;
        }

        /// <summary>
        /// Static, so it checks the parameters it is given rather than the instance's own
        /// connection settings. Only the timeout, StartTLS flag, display name attribute and name
        /// filter override come from the server configuration. It takes the same static lock as
        /// instance calls, so a test never overlaps their LDAP traffic.
        /// </summary>
        public static void TestConnection(Codice.CM.SEIDInfo.LdapParameters param)
        {
            LdapSettings ldapSettings = ServerConf.Get().GetLdapSettings();
            LdapSearchConstraints testConnectionConstraints = new LdapSearchConstraints();
            testConnectionConstraints.TimeLimit = ldapSettings.TimeoutSeconds * 1000; // Convert to Milliseconds

            LdapConnectionSettings connectionSettings = LdapConnectionSettings.BuildFromLdapParameters(
                param, ldapSettings.UseStartTLS);

            lock(mConnectionLock)
            {
                LdapOperations.TestConnection(connectionSettings, testConnectionConstraints,
                    ldapSettings.UserDisplayNameAttribute, ldapSettings.MemberNameFilterOverride);
            }
        }

        /// <summary>
        /// Disconnects under the shared lock, so it waits for any LDAP call that is in progress to
        /// finish.
        /// </summary>
        public void Stop()
        {
            lock(mConnectionLock)
            {
                mConnection.Disconnect();
            }
        }

        /// <summary>
        /// A SEID counts as known only if its data finds an entry, that entry converts back to a
        /// SEID, and the user/group kind matches. A user SEID whose data finds a group entry gives
        /// false. Any exception is logged and turned into false rather than thrown, so callers
        /// cannot tell an LDAP failure from an unknown SEID.
        /// </summary>
        public bool IsKnownSeid(SEID seid)
        {
            if (seid == null)
                return false;

            int before = TickCount;
            mLog.DebugFormat("-> IsKnownSeid for {0}", seid.Data);

            try
            {
                LdapEntry entry = GetLDAPEntryFromSeidData(seid.Data);

                if (entry == null)
                {
                    mLog.DebugFormat("<- IsKnownSeid for {0} (Not found) in {1} ms",
                        seid.Data, TickCount - before);
                    return false;
                }

                SEID resolvedSeid = LdapEntryAdapter.GetSEIDFromLDAPEntry(entry, mConnectionSettings.TypeOfServer);
                bool result = resolvedSeid != null && resolvedSeid.IsGroup == seid.IsGroup;

                mLog.DebugFormat("<- IsKnownSeid for {0} (Found: {1}) in {2} ms",
                    seid.Data, result, TickCount - before);

                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("<- IsKnownSeid for {0} (Error) in {1} ms",
                    seid.Data, TickCount - before);
                LdapExceptionLogger.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// The filter is built from the pattern, server type, display name attribute and optional
        /// name filter override. The search and its error handling happen in SearchSecurityMembers.
        /// </summary>
        public SecurityMember[] GetUsers(string pattern)
        {
            string filter = AttributeResolver.GetUserFilter(
                pattern, mConnectionSettings.TypeOfServer, mSettings.UserDisplayNameAttribute, mSettings.MemberNameFilterOverride);

            return SearchSecurityMembers(mConnectionSettings, mSearchConstraints, filter, "users");
        }

        public SecurityMember[] GetGroups(string pattern)
        {
            // The last argument is false here and true in GetGroupMembers, where the filter is for
            // reading one named group rather than listing matches.
            string filter = AttributeResolver.GetGroupFilter(
                pattern, mConnectionSettings.TypeOfServer,
                mSettings.UserDisplayNameAttribute, mSettings.MemberNameFilterOverride, mSettings.GroupFilterOverride,
                false);

            return SearchSecurityMembers(mConnectionSettings, mSearchConstraints, filter, "groups");
        }

        /// <summary>
        /// The group name must match exactly one entry; no match or several matches give an empty
        /// array instead of an error. Each member value is read with its own ReadDn call, and the
        /// lock is taken per member, so other calls can interleave during a large group. Members
        /// that cannot be read are left out. Only LdapException is wrapped in a CmException with
        /// code LDAP_EXCEPTION; other exceptions propagate unchanged.
        /// </summary>
        public SecurityMember[] GetGroupMembers(string name)
        {
            int before = TickCount;
            mLog.DebugFormat("-> GetGroupMembers for group '{0}'", name);

            try
            {
                string filter = AttributeResolver.GetGroupFilter(
                    name, mConnectionSettings.TypeOfServer,
                    mSettings.UserDisplayNameAttribute, mSettings.MemberNameFilterOverride, mSettings.GroupFilterOverride,
                    true);

                List<LdapEntry> result;
                lock (mConnectionLock)
                {
                    result = LdapOperations.Search(mConnection.Get(), mConnectionSettings, filter, mSearchConstraints);
                }

                if (result == null || result.Count != 1)
                {
                    mLog.DebugFormat("<- GetGroupMembers (group not found or multiple matches) in {0} ms",
                        TickCount - before);
                    return new SecurityMember[0];
                }

                string[] members = AttributeResolver.GetMembers(result[0] , mConnectionSettings.TypeOfServer);
                if (members == null)
                {
                    mLog.DebugFormat("<- GetGroupMembers (no members) in {0} ms", TickCount - before);
                    return new SecurityMember[0];
                }

                List<LdapEntry> membersData = new List<LdapEntry>(members.Length);

                foreach (string member in members)
                {
                    if (member == null)
                        continue;

                    LdapEntry memberEntry;
                    lock (mConnectionLock)
                    {
                        memberEntry = LdapOperations.ReadDn(member, mSearchConstraints, mConnection.Get());
                    }

                    if (memberEntry != null)
                        membersData.Add(memberEntry);
                }

                SecurityMember[] securityMembers = LdapEntryAdapter.ConvertLdapEntriesToSecurityMember(
                    membersData, mConnectionSettings.TypeOfServer, mSettings.UserDisplayNameAttribute);

                mLog.DebugFormat("<- GetGroupMembers ({0} members) in {1} ms",
                    securityMembers.Length, TickCount - before);
                return securityMembers;
            }
            catch (LdapException le)
            {
                mLog.ErrorFormat("<- GetGroupMembers (error) in {0} ms", TickCount - before);
                LdapExceptionLogger.LogError(le);
                throw new CmException("LDAP_EXCEPTION", le.Message);
            }
        }

        /// <summary>
        /// Runs two separate searches and concatenates the results with users first. With 2 users
        /// and 3 groups the result has 5 entries and the groups start at index 2. A failure in
        /// either search propagates, so no partial result is returned.
        /// </summary>
        public SecurityMember[] GetSecurityMembers(string pattern)
        {
            SecurityMember[] users = GetUsers(pattern);
            SecurityMember[] groups = GetGroups(pattern);

            SecurityMember[] ret = new SecurityMember[users.Length + groups.Length];

            users.CopyTo(ret, 0);
            groups.CopyTo(ret, users.Length);

            return ret;
        }

        /// <summary>
        /// Returns every group the SEID belongs to, directly or through nested groups, but not the
        /// SEID itself. A null SEID gives an empty array. LDAP errors are logged and rethrown as
        /// CmException.
        /// </summary>
        public SEID[] GetSEIDGroups(SEID seid)
        {
            if (seid == null)
                return Array.Empty<SEID>();

            int before = TickCount;
            mLog.DebugFormat("-> GetSEIDGroups for {0}", seid.Data);

            try
            {
                SEID[] result = GetSEIDGroupsInternal(seid);

                mLog.DebugFormat("<- GetSEIDGroups for {0} ({1} groups) in {2} ms",
                    seid.Data, result.Length, TickCount - before);

                return result;
            }
            catch (LdapException le)
            {
                mLog.ErrorFormat("<- GetSEIDGroups for {0} (Error) in {1} ms",
                    seid.Data, TickCount - before);
                LdapExceptionLogger.LogError(le);
                throw new CmException("LDAP_EXCEPTION", le.Message);
            }
        }

        public SecurityMember GetSecurityMemberFromName(string name)
        {
            int before = TickCount;
            mLog.DebugFormat("-> GetSecurityMemberFromName for '{0}'", name);

            try
            {
                string filter = AttributeResolver.GetSecurityMemberByNameFilter(name, mConnectionSettings.TypeOfServer,
                    mSettings.UserDisplayNameAttribute, mSettings.MemberNameFilterOverride);

                SecurityMember[] users = SearchSecurityMembers(mConnectionSettings, mSearchConstraints, filter, "name");
                SecurityMember result = users != null && users.Length > 0 ? users[0] : null;

                mLog.DebugFormat("<- GetSecurityMemberFromName for '{0}' ({1}) in {2} ms",
                    name, result == null ? "Not found" : "Found", TickCount - before);

                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("<- GetSecurityMemberFromName for '{0}' (Error) in {1} ms",
                    name, TickCount - before);
                LdapExceptionLogger.LogError(ex,
                    string.Format("GetSecurityMemberFromName for '{0}' couldn't be resolved.", name));
                return null;
            }
        }

        /// <summary>
        /// The group cache lock is held for the whole rebuild, so group lookups wait until it ends,
        /// and mConnectionLock is taken inside it per SID. GetSEIDGroupsInternal takes the same two
        /// locks in the same order; keep that order when changing either method. The new SID cache
        /// is filled separately and swapped in at the end, so lookups keep using the old pairs
        /// during the reload.
        /// </summary>
        internal void Refresh()
        {
            lock (mGroupsCache)
            {
                mGroupsCache.Clear();
                mLog.Info("Groups cache cleared!");

                // The list combines the SID keys and the non-null SID values of both maps, without
                // duplicates. An empty list means nothing needs reloading, so the method returns
                // after clearing only the group cache.
                List<string> sids = mActiveDirectorySidCache.GetSids();
                if (sids.Count == 0)
                    return;

                ActiveDirectorySidCache newActiveDirectorySidCache = new ActiveDirectorySidCache();

                int reloadStartTime = TickCount;
                foreach (string sid in sids)
                {
                    lock (mConnectionLock)
                    {
                        // The cache argument is null, so NameFromSID skips its cache and always
                        // asks the directory. Each SID is then stored in both directions of the
                        // new cache.
                        string security = NameFromSID.Get(null, mConnection, sid, mConnectionSettings,
                            mTimeoutConstraint, mSettings.UserDisplayNameAttribute);
                        newActiveDirectorySidCache.AddNameFromSid(sid, security);
                        newActiveDirectorySidCache.AddSidFromName(security, sid);
                    }
                }

                mActiveDirectorySidCache.Replace(newActiveDirectorySidCache);
                mLog.InfoFormat(
                    "Reloaded SID to Name cache. {0} SIDs in {1} ms",
                    sids.Count, TickCount - reloadStartTime);
            }
        }

        /// <summary>
        /// Walks the group graph depth-first with an explicit stack. For a user in G1, with G1
        /// itself in G2, the loop pops the user and gets [G1], then pops G1 and gets [G2], then
        /// pops G2 and finds nothing, giving [G1, G2]. A group already in seidAcum is neither added
        /// nor pushed again, so cycles such as G2 containing G1 end the loop. The Contains calls on
        /// the list and stack are linear, so cost grows with the square of the group count.
        /// </summary>
        SEID[] GetSEIDGroupsInternal(SEID seid)
        {
            List<SEID> seidAcum = new List<SEID>();

            Stack<SEID> stack = new Stack<SEID>();
            stack.Push(seid);

            while (stack.Count > 0)
            {
                SEID currentSeid = stack.Pop();

                IList<SEID> seidGroups;
                // A lookup result is cached even when empty, so a SEID with no groups is not
                // searched again until Refresh clears the cache. If GetGroupsForSeid throws,
                // nothing is stored and the exception leaves the method while the lock is
                // released.
                lock (mGroupsCache)
                {
                    if (!mGroupsCache.TryGetValue(currentSeid, out seidGroups))
                    {
                        seidGroups = GetGroupsForSeid(currentSeid);
                        mGroupsCache[currentSeid] = seidGroups;
                    }
                }

                if (seidGroups == null || seidGroups.Count == 0)
                    continue;

                foreach (SEID groupSeid in seidGroups)
                {
                    if (seidAcum.Contains(groupSeid))
                        continue;

                    seidAcum.Add(groupSeid);
                    if (!stack.Contains(groupSeid))
                    {
                        stack.Push(groupSeid);
                    }
                }
            }

            return seidAcum.ToArray();
        }

        /// <summary>
        /// An unknown SEID gives no groups rather than an error. Active Directory and other LDAP
        /// servers need different ways of finding memberships, so the choice is made on the
        /// configured server type.
        /// </summary>
        SEID[] GetGroupsForSeid(SEID seid)
        {
            LdapEntry ldapEntry = GetLDAPEntryFromSeidData(seid.Data);
            if (ldapEntry == null)
                return new SEID[0];

            if (mConnectionSettings.TypeOfServer == Codice.CM.SEIDInfo.TypeOfLDAPServer.ActiveDirectory)
            {
                return GetActiveDirectoryGroupsForEntry(ldapEntry);
            }
            return GetLdapGroupsForEntry(ldapEntry);
        }

        SEID[] GetActiveDirectoryGroupsForEntry(LdapEntry entry)
        {
            if (entry == null)
            {
                mLog.Warn("Attempting to get groups for null LdapEntry");
                return Array.Empty<SEID>();
            }

            int before = TickCount;
            string entryString = LdapEntryAdapter.GetEntryDebugString(
                entry, mConnectionSettings.TypeOfServer, mSettings.UserDisplayNameAttribute);
            mLog.DebugFormat("-> GetActiveDirectoryGroupsForEntry for {0}", entryString);

            // For Active Directory, the filter built from the entry is used directly to search for
            // its groups, and every entry found is converted to a SEID.
            string ldapFilter = AttributeResolver.GetUserMembersFilter(entry, mConnectionSettings.TypeOfServer);
            mLog.DebugFormat("LDAP filter: {0}", ldapFilter);

            List<LdapEntry> searchResult;
            lock (mConnectionLock)
            {
                searchResult = LdapOperations.Search(
                    mConnection.Get(), mConnectionSettings, ldapFilter, mTimeoutConstraint);
            }

            SEID[] result = LdapEntryAdapter.ConvertLdapEntriesToSEID(
                searchResult, mConnectionSettings.TypeOfServer, mSettings.UserDisplayNameAttribute);

            mLog.DebugFormat("<- GetActiveDirectoryGroupsForEntry ({0} groups) in {1} ms",
                result.Length, TickCount - before);

            return result;
        }

        /// <summary>
        /// Searches with the filter built from the entry, then keeps only the found groups that
        /// have a member value containing the user id, compared case-insensitively as a substring.
        /// With user id "abc", a member value "uid=abc,ou=people" matches. An entry without a user
        /// id has no groups.
        /// </summary>
        SEID[] GetLdapGroupsForEntry(LdapEntry entry)
        {
            int before = TickCount;
            string entryString = LdapEntryAdapter.GetEntryDebugString(
                entry, mConnectionSettings.TypeOfServer, mSettings.UserDisplayNameAttribute);
            mLog.DebugFormat("-> GetLdapGroupsForEntry for {0}", entryString);

            string userIdStringified = AttributeResolver.GetUserId(entry, mConnectionSettings.TypeOfServer);
            if (userIdStringified == null)
            {
                mLog.DebugFormat("<- GetLdapGroupsForEntry (no userId) in {0} ms", TickCount - before);
                return Array.Empty<SEID>();
            }

            string ldapFilter = AttributeResolver.GetUserMembersFilter(entry, mConnectionSettings.TypeOfServer);

            List<LdapEntry> searchResult;
            lock (mConnectionLock)
            {
                searchResult = LdapOperations.Search(
                    mConnection.Get(), mConnectionSettings, ldapFilter, mTimeoutConstraint);
            }

            List<LdapEntry> userMembership = new List<LdapEntry>();
            foreach (LdapEntry searchResultItem in searchResult)
            {
                string[] members = AttributeResolver.GetMembers(searchResultItem, mConnectionSettings.TypeOfServer);

                if (members == null)
                {
                    mLog.DebugFormat("Empty group: {0}", searchResultItem.Dn);
                    continue;
                }

                foreach (string member in members)
                {
                    if (member == null)
                        continue;

                    // The break stops at the first matching member, so a group is added at most
                    // once.
                    if (member.IndexOf(userIdStringified, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        userMembership.Add(searchResultItem);
                        break;
                    }
                }
            }

            SEID[] result = LdapEntryAdapter.ConvertLdapEntriesToSEID(
                userMembership, mConnectionSettings.TypeOfServer, mSettings.UserDisplayNameAttribute);

            mLog.DebugFormat("<- GetLdapGroupsForEntry ({0} groups) in {1} ms",
                result.Length, TickCount - before);

            return result;
        }

        /// <summary>
        /// Builds a filter from the SEID data and returns only the first matching entry. A null
        /// filter or null results give null. A failure in the search itself is logged and rethrown
        /// as a CmException, so callers see CmException and not LdapException for this step.
        /// </summary>
        LdapEntry GetLDAPEntryFromSeidData(string seidData)
        {
            string ldapSeidFilter = AttributeResolver.GetKnownSEIDFilter(
                seidData, mConnectionSettings.TypeOfServer, mSettings.MemberNameFilterOverride);

            if (ldapSeidFilter == null)
                return null;

            lock (mConnectionLock)
            {
                ILdapSearchResults resultados;
                try
                {
                    resultados = LdapOperations.SearchWithoutProcessResult(
                        mConnection.Get(), mConnectionSettings, ldapSeidFilter, mTimeoutConstraint);
                }
                catch (Exception ex)
                {
                    LdapExceptionLogger.LogError(ex, "GetLDAPEntryFromSEID");
                    throw new CmException("LDAP_EXCEPTION", ex.Message);
                }

                if (resultados == null)
                    return null;

                // The first entry is read while the lock is still held, before the connection can
                // be used by another call.
                return LdapOperations.GetNextEntry(resultados);
            }
        }

        /// <summary>
        /// Only Active Directory translates ids. There, a value that does not look like a SID is
        /// returned unchanged, a cached name is reused, and a resolved name is cached in both
        /// directions. For other server types the id is itself the name.
        /// </summary>
        public string GetNameFromUserId(string userId)
        {
            lock (mConnectionLock)
            {
                if (mConnectionSettings.TypeOfServer == Codice.CM.SEIDInfo.TypeOfLDAPServer.ActiveDirectory)
                {
                    return NameFromSID.Get(mActiveDirectorySidCache, mConnection, userId,
                        mConnectionSettings, mTimeoutConstraint, mSettings.UserDisplayNameAttribute);
                }

                return userId;
            }
        }

        /// <summary>
        /// For Active Directory the name is turned into a SID through the SID cache, or returned
        /// unchanged if it already looks like a SID. For other server types the name is returned as
        /// the user id.
        /// </summary>
        public string GetUserIdFromName(string userName)
        {
            lock (mConnectionLock)
            {
                if (mConnectionSettings.TypeOfServer == Codice.CM.SEIDInfo.TypeOfLDAPServer.ActiveDirectory)
                {
                    return SIDFromName.Get(mActiveDirectorySidCache, mConnection, userName,
                        mConnectionSettings, mTimeoutConstraint, mSettings.UserDisplayNameAttribute,
                        mSettings.MemberNameFilterOverride);
                }

                return userName;
            }
        }

        /// <summary>
        /// Used by the user, group and name searches. Only LdapException is wrapped in CmException;
        /// any other exception from the search or the conversion propagates unchanged.
        /// </summary>
        SecurityMember[] SearchSecurityMembers(LdapConnectionSettings connSettings,
            LdapSearchConstraints constraints, string filter, string filterType)
        {
            int before = TickCount;
            mLog.DebugFormat("-> SearchSecurityMembers ({0}) with filter: {1}", filterType, filter);

            try
            {
                List<LdapEntry> searchResult;
                lock (mConnectionLock)
                {
                    searchResult = LdapOperations.Search(mConnection.Get(), connSettings, filter, constraints);
                }

                SecurityMember[] result = LdapEntryAdapter.ConvertLdapEntriesToSecurityMember(
                    searchResult, connSettings.TypeOfServer, mSettings.UserDisplayNameAttribute);

                mLog.DebugFormat("<- SearchSecurityMembers ({0}) finished in {1}",
                    filterType, TickCount - before);

                return result;
            }
            catch (LdapException le)
            {
                mLog.ErrorFormat("<- SearchSecurityMembers ({0}) error in {1} ms",
                    filterType, TickCount - before);
                LdapExceptionLogger.LogError(le);
                throw new CmException("LDAP_EXCEPTION", le.Message);
            }
        }

        /// <summary>
        /// Expects the caller to hold mConnectionLock, since it uses the shared connection.
        /// </summary>
        static class SIDFromName
        {
            internal static string Get(
                ActiveDirectorySidCache cache,
                CleanLdapConnection lockedConnection,
                string memberName,
                LdapConnectionSettings connectionSettings,
                LdapSearchConstraints timeoutConstraint,
                string userDisplayNameAttribute,
                string nameFilterOverride)
            {
                // A value that already matches the SID prefix pattern is taken to be a SID and
                // returned without any lookup.
                if (RegExMatch.Match(memberName, SeidFormatRule))
                    return memberName;

                string sid;
                if (cache.GetSidFromName(memberName, out sid))
                {
                    return sid;
                }

                // Whatever the resolver returns, null included, is cached for the name. Only the
                // name-to-SID direction is stored here, unlike NameFromSID. GetSids skips null
                // values when Refresh collects SIDs.
                sid = SIDResolver.GetSIDFromName(memberName, lockedConnection.Get(), connectionSettings, 
                    timeoutConstraint, userDisplayNameAttribute, nameFilterOverride);

                cache.AddSidFromName(memberName, sid);
                return sid;
            }
        }

        /// <summary>
        /// Expects the caller to hold mConnectionLock. A null cache, as passed by Refresh, makes
        /// every call go to the directory and stores nothing.
        /// </summary>
        static class NameFromSID
        {
            internal static string Get(
                ActiveDirectorySidCache cache,
                CleanLdapConnection lockedConnection,
                string sid,
                LdapConnectionSettings connectionSettings,
                LdapSearchConstraints timeoutConstraint,
                string userDisplayNameAttribute)
            {
                // Null, empty and non-SID values are returned as given, so callers can pass a
                // plain name and get it back unchanged.
                if (string.IsNullOrEmpty(sid))
                    return sid;

                if (!RegExMatch.Match(sid, SeidFormatRule))
                    return sid;

                string name;
                if (cache != null && cache.GetNameFromSid(sid, out name))
                {
                    return name;
                }

                name = SIDResolver.GetNameFromSID(sid, lockedConnection.Get(), connectionSettings,
                    timeoutConstraint, userDisplayNameAttribute);

                if (cache == null)
                    return name;

                // Both directions are stored, so a later SIDFromName call for this name is
                // answered from the cache.
                cache.AddNameFromSid(sid, name);
                cache.AddSidFromName(name, sid);
                return name;
            }
        }

        /// <summary>
        /// Chooses the check by server type. The finally block logs the elapsed time whether the
        /// check succeeds or throws.
        /// </summary>
        public string GetUserIdFromNameUsingCredentials(string user, string encryptedPassword)
        {
            int before = TickCount;
            mLog.DebugFormat("-> GetUserIdFromNameUsingCredentials for user '{0}'", user);

            try
            {
                if (mConnectionSettings.TypeOfServer == Codice.CM.SEIDInfo.TypeOfLDAPServer.ActiveDirectory)
                {
                    return GetUserIdFromNameUsingActiveDirectoryCredentials(user, encryptedPassword);
                }
                return GetUserIdFromNameUsingLdapCredentials(user, encryptedPassword);
            }
            finally
            {
                mLog.DebugFormat("<- GetUserIdFromNameUsingCredentials for user '{0}' in {1} ms",
                    user, TickCount - before);
            }
        }

        /// <summary>
        /// The user's entry is found over the shared connection first. The lockout check is then
        /// created once, with a one-hour TimeSpan, and its settings are reloaded while the
        /// connection is still locked. The lockout test runs before the password check, so a locked
        /// account fails with LDAP_ACCOUNT_LOCKED and its DN without the password being tried. The
        /// password is decrypted only to pass to the access check. After that, the SID is resolved
        /// through the SID cache.
        /// </summary>
        string GetUserIdFromNameUsingActiveDirectoryCredentials(string user, string encryptedPassword)
        {
            LdapEntry entry;
            DateTimeOffset utcNow  = DateTimeOffset.UtcNow;

            lock (mConnectionLock)
            {
                LdapOperations.EnsureConnectionIsAlive(mConnection.Get(), mConnectionSettings, mTimeoutConstraint);
                entry = LdapOperations.FindLdapUserEntry(
                    mConnection.Get(), mConnectionSettings, mTimeoutConstraint,
                    user, mSettings.UserDisplayNameAttribute, mSettings.MemberNameFilterOverride);
                
                if(mAdAccountLockoutCheck == null)
                    mAdAccountLockoutCheck = new AdAccountLockoutCheck(TimeSpan.FromHours(1));
                    
                // We can always reload the AD account lockout settings when we're connected
                mAdAccountLockoutCheck.ReloadSettingsIfNecessary(mConnection.Get(), mConnectionSettings, mTimeoutConstraint, DateTimeOffset.UtcNow);
            }
            
            // We can always check account lockout status, independent of the connection state
            if (mAdAccountLockoutCheck.IsAccountLocked (entry, utcNow))
                throw new CmException("LDAP_ACCOUNT_LOCKED", entry.Dn);

            LdapOperations.CheckActiveDirectoryAccessForUser(
                mConnectionSettings, mTimeoutConstraint,
                user, entry.Dn, Codice.CM.SEIDInfo.LdapParameters.GetClearLdapPassword(encryptedPassword));

            lock (mConnectionLock)
            {
                return SIDFromName.Get(mActiveDirectorySidCache, mConnection,
                    user, mConnectionSettings, mTimeoutConstraint, mSettings.UserDisplayNameAttribute,
                    mSettings.MemberNameFilterOverride);
            }
        }

        /// <summary>
        /// Same order as the Active Directory path but with no lockout check: find the entry under
        /// the lock, check the decrypted password against its DN, then return the entry's user id
        /// read with the plain LDAP server type.
        /// </summary>
        string GetUserIdFromNameUsingLdapCredentials(string user, string encryptedPassword)
        {
            LdapEntry entry;

            lock (mConnectionLock)
            {
                LdapOperations.EnsureConnectionIsAlive(mConnection.Get(), mConnectionSettings, mTimeoutConstraint);
                entry = LdapOperations.FindLdapUserEntry(
                    mConnection.Get(), mConnectionSettings, mTimeoutConstraint,
                    user, mSettings.UserDisplayNameAttribute, mSettings.MemberNameFilterOverride);
            }

            LdapOperations.CheckLdapAccessForUser(
                mConnectionSettings, mTimeoutConstraint,
                user, entry.Dn, Codice.CM.SEIDInfo.LdapParameters.GetClearLdapPassword(encryptedPassword));

            return AttributeResolver.GetUserId(entry, Codice.CM.SEIDInfo.TypeOfLDAPServer.LDAP);
        }

        /// <summary>
        /// Static, so it serializes connection use across every instance in the process, including
        /// the static TestConnection.
        /// </summary>
        static readonly object mConnectionLock = new object();

        /// <summary>
        /// Maps a SEID to its direct groups. Entries stay until Refresh clears them. The dictionary
        /// itself is used as the lock object for this cache.
        /// </summary>
        readonly Dictionary<SEID, IList<SEID>> mGroupsCache = new Dictionary<SEID, IList<SEID>>();
        readonly ActiveDirectorySidCache mActiveDirectorySidCache = new ActiveDirectorySidCache();
        readonly LdapConnectionSettings mConnectionSettings;
        readonly CleanLdapConnection mConnection;
        readonly LdapSearchConstraints mSearchConstraints;
        readonly LdapSearchConstraints mTimeoutConstraint;
        readonly LdapSettings mSettings;
        
        /// <summary>
        /// Created lazily on the first Active Directory credential check, under mConnectionLock.
        /// </summary>
        AdAccountLockoutCheck mAdAccountLockoutCheck;

        static readonly ILog mLog = LogManager.GetLogger("LdapProvider");

        /// <summary>
        /// Values matching this pattern are treated as SIDs by SIDFromName and NameFromSID.
        /// </summary>
        const string SeidFormatRule = @"S-\d{1}-\d{1}-\d{2}-";

        /// <summary>
        /// Keeps two independent maps, SID to name and name to SID, guarded by one private lock.
        /// Callers add each direction separately, so a pair may be present in only one map.
        /// </summary>
        class ActiveDirectorySidCache
        {
            internal void AddNameFromSid(string sid, string name)
            {
                lock (mLock)
                {
                    mNameFromSid[sid] = name;
                }
            }

            internal void AddSidFromName(string name, string sid)
            {
                lock (mLock)
                {
                    mSidFromName[name] = sid;
                }
            }

            internal bool GetSidFromName(string name, out string sid)
            {
                lock (mLock)
                {
                    return mSidFromName.TryGetValue(name, out sid);
                }
            }

            internal bool GetNameFromSid(string sid, out string name)
            {
                lock (mLock)
                {
                    return mNameFromSid.TryGetValue(sid, out name);
                }
            }

            internal List<string> GetSids()
            {
                lock (mLock)
                {
                    HashSet<string> result = new HashSet<string>();

                    foreach (string sid in mNameFromSid.Keys)
                    {
                        result.Add(sid);
                    }

                    foreach (string sid in mSidFromName.Values)
                    {
                        if (sid == null)
                        {
                            continue;
                        }

                        result.Add(sid);
                    }
                    return new List<string>(result);
                }
            }

            /// <summary>
            /// Adopts the other cache's dictionaries rather than copying them, so the passed cache
            /// shares them afterwards and must not be used again.
            /// </summary>
            internal void Replace(ActiveDirectorySidCache newCache)
            {
                lock (mLock)
                {
                    mNameFromSid.Clear();
                    mSidFromName.Clear();

                    mNameFromSid = newCache.mNameFromSid;
                    mSidFromName = newCache.mSidFromName;
                }
            }

            Dictionary<string, string> mNameFromSid = new Dictionary<string, string>();
            Dictionary<string, string> mSidFromName = new Dictionary<string, string>();

            readonly object mLock = new object();
        }
    }
}
