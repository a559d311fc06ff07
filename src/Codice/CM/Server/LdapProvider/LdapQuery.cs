/*
 * Answers identity questions against an LDAP directory: whether a SEID exists, converting between
 * SEIDs and display names, listing users and groups by pattern, listing a group's direct members,
 * and collecting every group a SEID belongs to, directly or through nesting. Each query takes a
 * configured filter template and replaces a placeholder token (%ID%, %PATTERN%, %DISPLAYNAME%,
 * %DN%) with an escaped value. It then runs the search on one shared connection while holding
 * mConnectionLock. The constructor validates the settings, so every template that needs a token is
 * known to contain it before any query runs. Matching entries are turned into SecurityMember or
 * SEID values by LdapEntryAdapter using the configured attributes, and LdapException failures are
 * logged and rethrown as CmException with code LDAP_EXCEPTION.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Novell.Directory.Ldap;

namespace Codice.CM.Server.LdapProvider
{
    /// <summary>
    /// The query object needed to query an LDAP based directory
    /// </summary>
    public class LdapQuery : ILdapQuery
    {
        /// <summary>
        /// Attribute names and filter templates for LdapQuery; apart from the two "all" filters,
        /// each template must contain its placeholder token, which ValidateSettings checks when
        /// LdapQuery is constructed.
        /// </summary>
        public class Settings
        {
            /// <summary>
            /// True if a T-LS connection is required. Attention, if you are using T-LS, use the "startTls://" protocol instead of "ldap://".
            /// </summary>
            public bool UseStartTls { get; set; }

            public string UserIdAttribute { get; set; }
            /// <summary>
            /// Passed with UserIdAttribute to LdapEntryAdapter whenever a user SEID is built from
            /// an entry.
            /// </summary>
            public bool UseLowerInvariantUserId { get; set; }

            public string UserDisplayNameAttribute { get; set; }

            public string GroupIdAttribute { get; set; }
            /// <summary>
            /// Passed with GroupIdAttribute to LdapEntryAdapter whenever a group SEID is built from
            /// an entry.
            /// </summary>
            public bool UseLowerInvariantGroupId { get; set; }

            public string GroupDisplayNameAttribute { get; set; }

            /// <summary>
            /// Template with %ID%; it is used when the SEID's kind is not chosen beforehand, in
            /// IsKnownSeid and for the starting entry of the group walk.
            /// </summary>
            public string EntryByIdFilter { get; set; }

            /// <summary>
            /// GetNameFromSeid chooses between this filter and GroupByIdFilter according to
            /// seid.IsGroup.
            /// </summary>
            public string UserByIdFilter { get; set; }

            public string GroupByIdFilter { get; set; }

            /// <summary>
            /// Used unchanged when the pattern is null or empty, so it needs no token.
            /// </summary>
            public string AllUsersFilter { get; set; }

            /// <summary>
            /// The %PATTERN% token is replaced with the escaped pattern text.
            /// </summary>
            public string UsersByPatternFilter { get; set; }

            /// <summary>
            /// Used by GetSeidFromName to find a user SEID and by GetUserFromName to find a user
            /// SecurityMember.
            /// </summary>
            public string UserByDisplayNameFilter { get; set; }

            public string AllGroupsFilter { get; set; }

            public string GroupsByPatternFilter { get; set; }

            /// <summary>
            /// Also used by DoGetGroupSecurityMembers, which needs it to match exactly one group.
            /// </summary>
            public string GroupByDisplayNameFilter { get; set; }

            /// <summary>
            /// DoGetSeidGroups replaces %DN% with an entry's escaped DN; each entry this filter
            /// returns is treated as a parent group and walked in turn.
            /// </summary>
            public string GroupsByMemberDnFilter { get; set; }

            /// <summary>
            /// Specifies the maximum time that LDAP operations might take (only in milliseconds)
            /// </summary>
            public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);
        }

        /// <summary>
        /// Builds the connection settings and the connection object before validating, so invalid
        /// settings throw only after both exist; no search runs here.
        /// </summary>
        public LdapQuery(LdapParameters ldapParameters, Settings settings)
        {
            mSettings = settings;
            mLdapConnectionSettings = LdapConnectionSettings.BuildFromLdapParameters(ldapParameters, settings.UseStartTls);
            mConnection = new CleanLdapConnection(mLdapConnectionSettings);

            // Throws ArgumentNullException or ArgumentException if any attribute name or filter
            // template is empty or lacks its token.
            ValidateSettings(settings);

            // Used for list searches; results are requested in batches of 100, and the time limit
            // is the timeout in milliseconds, e.g. the default 100 s gives 100000.
            mSearchConstraints = new LdapSearchConstraints
            {
                MaxResults = 0,
                BatchSize = 100,
                TimeLimit = (int)settings.Timeout.TotalMilliseconds
            };

            // Carries only the time limit; used for single-entry lookups and for each level of the
            // group walk.
            mTimeoutConstraints = new LdapSearchConstraints
            {
                // Limit the total response time for the query (in milliseconds)
                TimeLimit = (int)settings.Timeout.TotalMilliseconds
            };
        }

        /// <summary>
        /// True only when an entry matches the id filter, converts to a SecurityMember, and has a
        /// group flag equal to seid.IsGroup; a user SEID whose id matches a group entry returns
        /// false but still sets securityMember.
        /// </summary>
        bool ILdapQuery.IsKnownSeid(SEID seid, out SecurityMember securityMember)
        {
            if (seid == null)
            {
                securityMember = null;
                return false;
            }

            string filter = GetCleanFilter(mSettings.EntryByIdFilter, ID_KEY, seid.Data);

            int tick = Environment.TickCount;
            try
            {
                LdapEntry ldapEntry = GetLdapEntryFromFilter(filter);

                if (ldapEntry == null)
                {
                    securityMember = null;
                    return false;
                }

                securityMember = LdapEntryAdapter.GetSecurityMemberFromLdapEntryUsingForcedDisplayNameAttribute(
                    ldapEntry,
                    mLdapConnectionSettings.TypeOfServer,
                    mSettings.UserDisplayNameAttribute,
                    mSettings.GroupDisplayNameAttribute);

                if (securityMember == null)
                    return false;

                return securityMember.IsGroup == seid.IsGroup;
            }
            catch (LdapException e)
            {
                LdapExceptionLogger.LogError(e, null);
                throw new CmException("LDAP_EXCEPTION", e.Message);
            }
            finally
            {
                mLog.DebugFormat(
                    "<- IsKnownSeid for {0} in {1} ms",
                    seid.Data, Environment.TickCount - tick);
            }
        }

        /// <summary>
        /// Picks the group or user display-name template, takes the first matching entry and
        /// converts it to a SEID with the configured id attributes; returns null when nothing
        /// matches or the server answers with a referral.
        /// </summary>
        SEID ILdapQuery.GetSeidFromName(string name, bool isGroup)
        {
            string filter = isGroup ? mSettings.GroupByDisplayNameFilter : mSettings.UserByDisplayNameFilter;
            filter = GetCleanFilter(filter, DISPLAY_NAME_KEY, name);

            int tick = Environment.TickCount;
            try
            {
                LdapEntry ldapEntry = GetLdapEntryFromFilter(filter);
                if (ldapEntry == null)
                    return null;

                var result = LdapEntryAdapter.GetSeidFromLdapEntryUsingForcedSeidDataAttribute(
                    ldapEntry,
                    mLdapConnectionSettings.TypeOfServer,
                    mSettings.UserIdAttribute,
                    mSettings.UseLowerInvariantUserId,
                    mSettings.GroupIdAttribute,
                    mSettings.UseLowerInvariantGroupId);

                return result;
            }
            catch (LdapReferralException)
            {
                return null;
            }
            catch (LdapException e)
            {
                LdapExceptionLogger.LogError(e, null);
                throw new CmException("LDAP_EXCEPTION", e.Message);
            }
            finally
            {
                mLog.DebugFormat(
                    "<- GetSeidFromName for {0} (isGroup: {1}) in {2} ms",
                    name, isGroup, Environment.TickCount - tick);
            }
        }

        /// <summary>
        /// seid must not be null, because IsGroup is read before anything else; a SEID with the
        /// wrong flag is searched with the other kind's id filter.
        /// </summary>
        string ILdapQuery.GetNameFromSeid(SEID seid)
        {
            string filter = seid.IsGroup ? mSettings.GroupByIdFilter : mSettings.UserByIdFilter;
            filter = GetCleanFilter(filter, ID_KEY, seid.Data);

            int tick = Environment.TickCount;
            try
            {
                LdapEntry ldapEntry = GetLdapEntryFromFilter(filter);
                if (ldapEntry == null)
                    return null;

                SecurityMember securityMember = LdapEntryAdapter.GetSecurityMemberFromLdapEntryUsingForcedDisplayNameAttribute(
                    ldapEntry,
                    mLdapConnectionSettings.TypeOfServer,
                    mSettings.UserDisplayNameAttribute,
                    mSettings.GroupDisplayNameAttribute);
                return securityMember.Name;
            }
            catch (LdapReferralException)
            {
                return null;
            }
            catch (LdapException e)
            {
                LdapExceptionLogger.LogError(e, null);
                throw new CmException("LDAP_EXCEPTION", e.Message);
            }
            finally
            {
                mLog.DebugFormat(
                    "<- GetNameFromSeid for {0} (isGroup: {1}) in {2} ms",
                    seid.Data, seid.IsGroup, Environment.TickCount - tick);
            }
        }

        /// <summary>
        /// A null or empty pattern lists every user; otherwise the escaped pattern fills %PATTERN%;
        /// every converted match is returned.
        /// </summary>
        SecurityMember[] ILdapQuery.GetUsers(string pattern)
        {
            string filter = string.IsNullOrEmpty(pattern) ?
                mSettings.AllUsersFilter
                : GetCleanFilter(mSettings.UsersByPatternFilter, PATTERN_KEY, pattern);

            try
            {
                return SearchSecurityMembers(filter).ToArray();
            }
            catch (LdapException e)
            {
                LdapExceptionLogger.LogError(e, "GetUsers");
                throw new CmException("LDAP_EXCEPTION", e.Message);
            }
        }

        /// <summary>
        /// Same as GetUsers, but with the group filters.
        /// </summary>
        SecurityMember[] ILdapQuery.GetGroups(string pattern)
        {
            string filter = string.IsNullOrEmpty(pattern) ?
                mSettings.AllGroupsFilter
                : GetCleanFilter(mSettings.GroupsByPatternFilter, PATTERN_KEY, pattern);

            try
            {
                return SearchSecurityMembers(filter).ToArray();
            }
            catch (LdapException e)
            {
                LdapExceptionLogger.LogError(e, "GetGroups");
                throw new CmException("LDAP_EXCEPTION", e.Message);
            }
        }

        /// <summary>
        /// Runs the user search and then the group search and concatenates the results, users
        /// first; the results are not deduplicated.
        /// </summary>
        SecurityMember[] ILdapQuery.GetSecurityMembers(string pattern)
        {
            string userFilter = string.IsNullOrEmpty(pattern) ?
                mSettings.AllUsersFilter
                : GetCleanFilter(mSettings.UsersByPatternFilter, PATTERN_KEY, pattern);

            string groupFilter = string.IsNullOrEmpty(pattern) ?
                mSettings.AllGroupsFilter
                : GetCleanFilter(mSettings.GroupsByPatternFilter, PATTERN_KEY, pattern);

            try
            {
                List<SecurityMember> securityMembers = new List<SecurityMember>();
                securityMembers.AddRange(SearchSecurityMembers(userFilter));
                securityMembers.AddRange(SearchSecurityMembers(groupFilter));
                return securityMembers.ToArray();
            }
            catch (LdapException e)
            {
                LdapExceptionLogger.LogError(e, "GetSecurityMembers");
                throw new CmException("LDAP_EXCEPTION", e.Message);
            }
        }

        /// <summary>
        /// Users take precedence: a group with the same name is returned only when no user matches;
        /// an empty name gives null from both lookups.
        /// </summary>
        SecurityMember ILdapQuery.GetSecurityMemberFromName(string name)
        {
            SecurityMember sm = GetUserFromName(name);
            return sm != null ? sm : GetGroupFromName(name);
        }

        /// <summary>
        /// Returns the direct members of the group with this display name; member groups are
        /// returned as members and not expanded; the elapsed time is logged on success and on
        /// failure.
        /// </summary>
        SecurityMember[] ILdapQuery.GetGroupMembers(string groupName)
        {
            int tick = Environment.TickCount;
            try
            {
                var members = DoGetGroupSecurityMembers(groupName);
                mLog.DebugFormat("<- GetGroupMembers for {0} ({1} members) in {2} ms",
                    groupName, members.Count, Environment.TickCount - tick);
                return members.ToArray();
            }
            catch (LdapException e)
            {
                mLog.DebugFormat("<- GetGroupMembers for {0} (failed) in {1} ms",
                    groupName, Environment.TickCount - tick);
                LdapExceptionLogger.LogError(e, "GetGroupMembers");
                throw new CmException("LDAP_EXCEPTION", e.Message);
            }
        }

        /// <summary>
        /// A null seid gives an empty array; otherwise the result is every group reached by
        /// following membership upward from the seid's entry.
        /// </summary>
        SEID[] ILdapQuery.GetSeidGroups(SEID seid)
        {
            if (seid == null)
                return Array.Empty<SEID>();

            int tick = Environment.TickCount;
            try
            {
                var seids = DoGetSeidGroups(seid);
                mLog.DebugFormat("<- GetSeidGroups for {0} ({1} groups) in {2} ms",
                    seid.Data, seids.Count, Environment.TickCount - tick);
                return seids.ToArray();
            }
            catch (LdapException e)
            {
                mLog.DebugFormat("<- GetSeidGroups for {0} (failed) in {1} ms",
                    seid.Data, Environment.TickCount - tick);
                LdapExceptionLogger.LogError(e, "GetSeidGroups");
                throw new CmException("LDAP_EXCEPTION", e.Message);
            }
        }

        /// <summary>
        /// Checks the four attribute names and then each filter template in turn, logging each
        /// accepted value at info level; the first failing check throws and stops validation.
        /// </summary>
        private static void ValidateSettings(Settings settings)
        {
            void CheckAttribute(string name, string value)
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentNullException(name, "The LDAP attribute can not be null or empty");

                mLog.InfoFormat("Attribute {0} -> {1}", name, value);
            }

            CheckAttribute(nameof(settings.UserIdAttribute), settings.UserIdAttribute);
            CheckAttribute(nameof(settings.UserDisplayNameAttribute), settings.UserDisplayNameAttribute);
            CheckAttribute(nameof(settings.GroupIdAttribute), settings.GroupIdAttribute);
            CheckAttribute(nameof(settings.GroupDisplayNameAttribute), settings.GroupDisplayNameAttribute);

            CheckFilter(nameof(settings.EntryByIdFilter), settings.EntryByIdFilter, ID_KEY);
            CheckFilter(nameof(settings.UserByIdFilter), settings.UserByIdFilter, ID_KEY);
            CheckFilter(nameof(settings.GroupByIdFilter), settings.GroupByIdFilter, ID_KEY);

            // No limitations here
            CheckFilter(nameof(settings.AllUsersFilter), settings.AllUsersFilter);

            // Filter must contain at least one appearance of the PATTERN_KEY field
            CheckFilter(nameof(settings.UsersByPatternFilter), settings.UsersByPatternFilter, PATTERN_KEY);

            // Filter must contain at least one appearance of the DISPLAY_NAME_KEY field
            CheckFilter(nameof(settings.UserByDisplayNameFilter), settings.UserByDisplayNameFilter, DISPLAY_NAME_KEY);

            // No limitations here
            CheckFilter(nameof(settings.AllGroupsFilter), settings.AllGroupsFilter);

            // Filter must contain at least one appearance of the PATTERN_KEY field
            CheckFilter(nameof(settings.GroupsByPatternFilter), settings.GroupsByPatternFilter, PATTERN_KEY);

            // Filter must contain at least one appearance of the DISPLAY_NAME_KEY field
            CheckFilter(nameof(settings.GroupByDisplayNameFilter), settings.GroupByDisplayNameFilter, DISPLAY_NAME_KEY);

            // Filter must contain at least one appearance of the DN_KEY field
            CheckFilter(nameof(settings.GroupsByMemberDnFilter), settings.GroupsByMemberDnFilter, DN_KEY);
        }

        /// <summary>
        /// An empty template skips the token check; only presence is tested, not count or position,
        /// so "(uid=%ID%)" passes for %ID% while "(uid=*)" throws ArgumentException.
        /// </summary>
        internal static void CheckFilter(string name, string value, string template = "")
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullException(name, "The LDAP filter can not be null or empty");

            if (!string.IsNullOrEmpty(template) && !value.Contains(template))
                throw new ArgumentException($"The LDAP filter '{name}' must contain at least one appearance of the '{template}' template");

            mLog.InfoFormat("Filter {0} -> '{1}'", name, value);
        }

        /// <summary>
        /// Unlike GetSeidFromName, runs a list search and returns the first converted member; a
        /// null or empty name returns null without querying.
        /// </summary>
        private SecurityMember GetUserFromName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            string filter = GetCleanFilter(mSettings.UserByDisplayNameFilter, DISPLAY_NAME_KEY, name);

            try
            {
                return SearchSecurityMembers(filter).FirstOrDefault();
            }
            catch (LdapException e)
            {
                LdapExceptionLogger.LogError(e, "GetUserFromName");
                throw new CmException("LDAP_EXCEPTION", e.Message);
            }
        }

        /// <summary>
        /// Mirror of GetUserFromName using the group display-name template.
        /// </summary>
        private SecurityMember GetGroupFromName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            string filter = GetCleanFilter(mSettings.GroupByDisplayNameFilter, DISPLAY_NAME_KEY, name);

            try
            {
                return SearchSecurityMembers(filter).FirstOrDefault();
            }
            catch (LdapException e)
            {
                LdapExceptionLogger.LogError(e, "GetGroupFromName");
                throw new CmException("LDAP_EXCEPTION", e.Message);
            }
        }

        /// <summary>
        /// Returns only the first entry of the results; an empty filter or null results give null;
        /// reading that entry also stays inside the lock, with the search.
        /// </summary>
        private LdapEntry GetLdapEntryFromFilter(string filter)
        {
            if (string.IsNullOrEmpty(filter))
                return null;

            lock (mConnectionLock)
            {
                var results = LdapOperations.SearchWithoutProcessResult(
                    mConnection.Get(), mLdapConnectionSettings, filter, mTimeoutConstraints);
                return results != null ? LdapOperations.GetNextEntry(results) : null;
            }
        }

        /// <summary>
        /// Only the search holds the lock, and converting entries to members runs outside it; the
        /// elapsed time is logged even when the search throws.
        /// </summary>
        private List<SecurityMember> SearchSecurityMembers(string filter)
        {
            int tick = Environment.TickCount;
            try
            {
                List<LdapEntry> entries;

                lock (mConnectionLock)
                {
                    entries = LdapOperations.Search(
                        mConnection.Get(), mLdapConnectionSettings, filter, mSearchConstraints);
                }

                return LdapEntryAdapter.ConvertLdapEntriesToSecurityMemberUsingForcedDisplayNameAttribute(
                    entries,
                    mLdapConnectionSettings.TypeOfServer,
                    mSettings.UserDisplayNameAttribute,
                    mSettings.GroupDisplayNameAttribute);
            }
            finally
            {
                mLog.DebugFormat("<- SearchSecurityMembers for '{0}' in {1} ms", filter, Environment.TickCount - tick);
            }
        }

        /// <summary>
        /// Depth-first walk up the membership chain: each popped entry's DN fills
        /// GroupsByMemberDnFilter, and each returned group is added once and pushed if its DN is
        /// new; e.g. user U in A, A in B: pop U finds A, pop A finds B, pop B finds nothing, result
        /// [A, B].
        /// </summary>
        private List<SEID> DoGetSeidGroups(SEID seid)
        {
            int tick = Environment.TickCount;
            try
            {
                string filter = GetCleanFilter(mSettings.EntryByIdFilter, ID_KEY, seid.Data);
                LdapEntry ldapEntry = GetLdapEntryFromFilter(filter);
                if (ldapEntry == null)
                    return new List<SEID>(0);

                List<SEID> result = new List<SEID>();

                Stack<LdapEntry> stack = new Stack<LdapEntry>();
                stack.Push(ldapEntry);

                // Entries are compared by DN, so a cycle such as A in B and B in A ends; the start
                // entry is marked first so it is never searched twice.
                HashSet<LdapEntry> visited = new HashSet<LdapEntry>(LdapEntryEqualityComparer.Instance);
                visited.Add(ldapEntry);

                while (stack.Count > 0)
                {
                    LdapEntry le = stack.Pop();

                    // For servers other than plain LDAP, the DN comes from distinguishedName with
                    // backslashes doubled, and GetCleanFilter then escapes it as well.
                    filter = GetCleanFilter(mSettings.GroupsByMemberDnFilter, DN_KEY, GetCleanLdapEntryDn(le, mLdapConnectionSettings.TypeOfServer));

                    List<LdapEntry> ldapEntriesByFilter;

                    lock (mConnectionLock)
                    {
                        ldapEntriesByFilter = LdapOperations.Search(
                            mConnection.Get(), mLdapConnectionSettings, filter, mTimeoutConstraints);
                    }

                    foreach (LdapEntry entryByFilter in ldapEntriesByFilter)
                    {
                        SEID entrySeid = LdapEntryAdapter.GetSeidFromLdapEntryUsingForcedSeidDataAttribute(
                            entryByFilter,
                            mLdapConnectionSettings.TypeOfServer,
                            mSettings.UserIdAttribute,
                            mSettings.UseLowerInvariantUserId,
                            mSettings.GroupIdAttribute,
                            mSettings.UseLowerInvariantGroupId);

                        // Keeps first-seen order and drops a SEID equal to one already collected,
                        // e.g. a group reached through two paths.
                        if (!result.Contains(entrySeid))
                            result.Add(entrySeid);

                        // Only entries not seen before are searched again, so each group's parents
                        // are queried once.
                        if (visited.Add(entryByFilter))
                            stack.Push(entryByFilter);
                    }
                }
                return result;
            }
            finally
            {
                mLog.DebugFormat("<- GetSeidGroups for '{0}' in {1} ms", seid.Data, Environment.TickCount - tick);
            }
        }

        /// <summary>
        /// Requires exactly one group to match the display name; zero or several matches give an
        /// empty list.
        /// </summary>
        private List<SecurityMember> DoGetGroupSecurityMembers(string name)
        {
            int tick = Environment.TickCount;
            try
            {
                string filter = GetCleanFilter(mSettings.GroupByDisplayNameFilter, DISPLAY_NAME_KEY, name);
                List<LdapEntry> ldapEntries;

                lock (mConnectionLock)
                {
                    ldapEntries = LdapOperations.Search(
                        mConnection.Get(), mLdapConnectionSettings, filter, mSearchConstraints);
                }

                if (ldapEntries == null || ldapEntries.Count != 1)
                    return new List<SecurityMember>(0);

                // Member values are used as DNs and read one by one below; a group without members
                // yields an empty list.
                string[] members = AttributeResolver.GetMembers(
                    ldapEntries[0], mLdapConnectionSettings.TypeOfServer);

                if (members == null || members.Length == 0)
                    return new List<SecurityMember>(0);

                List<LdapEntry> membersEntries = new List<LdapEntry>(members.Length);
                // Each read takes the lock separately, so other queries can interleave between
                // members; empty DNs are skipped and reads that return null are dropped.
                foreach (string memberDN in members)
                {
                    if (string.IsNullOrEmpty(memberDN))
                        continue;

                    lock (mConnectionLock)
                    {
                        var entry = LdapOperations.ReadDn(memberDN, mSearchConstraints, mConnection.Get());
                        if (entry != null)
                            membersEntries.Add(entry);
                    }
                }

                List<SecurityMember> securityMembers =
                    LdapEntryAdapter.ConvertLdapEntriesToSecurityMemberUsingForcedDisplayNameAttribute(
                        membersEntries,
                        mLdapConnectionSettings.TypeOfServer,
                        mSettings.UserDisplayNameAttribute,
                        mSettings.GroupDisplayNameAttribute);

                return securityMembers;
            }
            finally
            {
                mLog.DebugFormat("<- GetGroupSecurityMembers for '{0}' in {1} ms", name, Environment.TickCount - tick);
            }
        }

        /// <summary>
        /// Plain LDAP servers use the entry's Dn as it is; other server types read
        /// distinguishedName and double each backslash, e.g. CN=a\,b becomes CN=a\\,b.
        /// </summary>
        private static string GetCleanLdapEntryDn(LdapEntry entry, TypeOfLDAPServer typeOfServer)
        {
            if (typeOfServer == TypeOfLDAPServer.LDAP)
                return entry.Dn;
            return AttributeResolver.GetAttribute("distinguishedName", entry)
                .StringValue.Replace("\\", "\\\\");
        }

        /// <summary>
        /// Replaces every occurrence of key, so a template that names %ID% twice gets the escaped
        /// value in both places.
        /// </summary>
        private static string GetCleanFilter(string filterTemplate, string key, string value)
        {
            return filterTemplate.Replace(key, AttributeResolver.ScapeFilterToken(value));
        }

        /// <summary>
        /// Identifies entries by DN for the visited set of the group walk, since separate searches
        /// return distinct LdapEntry objects for the same directory entry.
        /// </summary>
        private class LdapEntryEqualityComparer : IEqualityComparer<LdapEntry>
        {
            internal static readonly IEqualityComparer<LdapEntry> Instance = new LdapEntryEqualityComparer();

            public bool Equals(LdapEntry x, LdapEntry y)
            {
                // The same reference, or two nulls, are equal without reading Dn.
                if (x == y)
                {
                    return true;
                }

                if (x == null || y == null)
                {
                    return false;
                }

                return x.Dn == y.Dn;
            }

            public int GetHashCode(LdapEntry obj)
            {
                // A null Dn hashes to 0, matching Equals, which treats two null DNs as equal.
                return obj.Dn?.GetHashCode() ?? 0;
            }
        }

        private readonly Settings mSettings;
        private readonly LdapConnectionSettings mLdapConnectionSettings;
        private readonly LdapSearchConstraints mSearchConstraints;
        private readonly LdapSearchConstraints mTimeoutConstraints;

        /// <summary>
        /// Guards every use of mConnection in this class; every search and read takes it.
        /// </summary>
        private readonly object mConnectionLock = new object();
        private readonly CleanLdapConnection mConnection;

        private static readonly ILog mLog = LogManager.GetLogger("LdapQuery");

        /// <summary>
        /// Placeholder tokens replaced by GetCleanFilter and required by ValidateSettings in the
        /// matching templates.
        /// </summary>
        private const string ID_KEY = "%ID%";
        private const string PATTERN_KEY = "%PATTERN%";
        private const string DISPLAY_NAME_KEY = "%DISPLAYNAME%";
        private const string DN_KEY = "%DN%";
    }
}
