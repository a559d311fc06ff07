/*
 * Turns directory entries returned by LDAP searches into the server's security types:
 * SecurityMember pairs of display name and group flag, or SEID pairs of identifier and group flag.
 * Each entry is first classified with AttributeResolver.IsGroup. Its name or id is then read
 * either through AttributeResolver's default rules or from an attribute name the caller forces,
 * one for users and one for groups. Entries for which no value can be read yield null, and the
 * list converters drop them, so an output can be shorter than its input. Only the SEID list
 * converter logs each accepted entry, at info level, through GetEntryDebugString.
 */
using System;
using System.Collections.Generic;

using Novell.Directory.Ldap;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.LogWrapper;

namespace Codice.CM.Server.LdapProvider
{
    internal static class LdapEntryAdapter
    {
        internal static SecurityMember[] ConvertLdapEntriesToSecurityMember(
            List<LdapEntry> entries,
            TypeOfLDAPServer typeOfServer,
            string userDisplayNameAttribute)
        {
            // Environment.TickCount is read only to log elapsed milliseconds at debug level;
            // subtracting two readings still gives the right span across a counter wraparound for
            // short intervals.
            int start = Environment.TickCount;

            List<SecurityMember> result = new List<SecurityMember>();

            foreach (LdapEntry ldapEntry in entries)
            {
                SecurityMember member = GetSecurityMemberFromLDAPEntry(
                    ldapEntry, typeOfServer, userDisplayNameAttribute);

                // Entries whose name cannot be resolved are skipped, so an empty or
                // all-unresolvable input returns an empty array, not null.
                if (member == null)
                    continue;

                result.Add(member);
            }

            mLog.DebugFormat("ConvertLdapEntriesToSecurityMember finished in {0}",
                Environment.TickCount - start);

            return result.ToArray();
        }

        /// <summary>
        /// Same conversion as above, but names come from caller-chosen attributes, one for users
        /// and one for groups, and the result is a List rather than an array.
        /// </summary>
        internal static List<SecurityMember> ConvertLdapEntriesToSecurityMemberUsingForcedDisplayNameAttribute(
            List<LdapEntry> entries,
            TypeOfLDAPServer typeOfServer,
            string userDisplayNameAttribute,
            string groupDisplayNameAttribute)
        {
            int start = Environment.TickCount;

            List<SecurityMember> result = new List<SecurityMember>();

            foreach (LdapEntry ldapEntry in entries)
            {
                SecurityMember member = GetSecurityMemberFromLdapEntryUsingForcedDisplayNameAttribute(
                    ldapEntry,
                    typeOfServer,
                    userDisplayNameAttribute,
                    groupDisplayNameAttribute);

                if (member == null)
                    continue;

                result.Add(member);
            }

            mLog.DebugFormat("Converted {0} LdapEntry into SecurityMember in {1} ms",
                result.Count,
                Environment.TickCount - start);

            return result;
        }

        /// <summary>
        /// Unlike the member converters, the display-name attribute here only feeds the log line;
        /// the SEID itself comes from the default id resolution.
        /// </summary>
        internal static SEID[] ConvertLdapEntriesToSEID(
            List<LdapEntry> entries,
            TypeOfLDAPServer typeOfServer,
            string userDisplayNameAttribute)
        {
            List<SEID> result = new List<SEID>();

            foreach (LdapEntry ldapEntry in entries)
            {
                SEID id = GetSEIDFromLDAPEntry(ldapEntry, typeOfServer);

                if (id == null)
                    continue;

                // The log line is written after the null check, so only entries that produced an
                // identifier are listed.
                mLog.Info("  - " + GetEntryDebugString(
                    ldapEntry,
                    typeOfServer,
                    userDisplayNameAttribute));

                result.Add(id);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Builds a short label for logs, for example "Group developers" or "User jdoe", with
        /// bracketed placeholders when the entry or its name is missing, so every path returns a
        /// string.
        /// </summary>
        internal static string GetEntryDebugString(
            LdapEntry entry,
            TypeOfLDAPServer typeOfServer,
            string userDisplayNameAttribute)
        {
            if (entry == null)
                return "[null entry]";

            if (AttributeResolver.IsGroup(entry, typeOfServer))
            {
                string groupName = AttributeResolver.GetGroupName(
                    entry, typeOfServer, userDisplayNameAttribute);
                if (groupName != null)
                    return "Group " + groupName;

                return "[null group]";
            }

            string userName = AttributeResolver.GetUserName(
                entry, typeOfServer, userDisplayNameAttribute);
            if (userName != null)
                return "User " + userName;

            return "[null user]";
        }

        /// <summary>
        /// Returns null when the resolver finds no id, which ConvertLdapEntriesToSEID treats as a
        /// skip.
        /// </summary>
        internal static SEID GetSEIDFromLDAPEntry(LdapEntry entry, TypeOfLDAPServer typeOfServer)
        {
            bool bIsGroup = AttributeResolver.IsGroup(entry, typeOfServer);

            string strId = bIsGroup ?
                AttributeResolver.GetGroupId(entry, typeOfServer) :
                AttributeResolver.GetUserId(entry, typeOfServer);

            if (strId != null)
                return new SEID(strId, bIsGroup);

            return null;
        }

        internal static SEID GetSeidFromLdapEntryUsingForcedSeidDataAttribute(
            LdapEntry entry,
            TypeOfLDAPServer typeOfServer,
            string forcedUserIdAttribute,
            bool useLowerInvariantUserId,
            string forcedGroupIdAttribute,
            bool useLowerInvariantGroupId)
        {
            bool isGroup = AttributeResolver.IsGroup(entry, typeOfServer);

            // Only the attribute for the entry's kind is read; the other forced attribute name is
            // ignored for this entry.
            LdapAttribute idAttr = AttributeResolver.GetAttribute(
                isGroup ? forcedGroupIdAttribute : forcedUserIdAttribute,
                entry);

            if (idAttr == null)
                return null;

            string strId = idAttr.StringValue;

            // Lowercasing follows the flag for the entry's kind: a user id read as "JDoe" becomes
            // "jdoe" when useLowerInvariantUserId is true, while useLowerInvariantGroupId has no
            // effect on it.
            if ((!isGroup && useLowerInvariantUserId) ||
                (isGroup && useLowerInvariantGroupId))
            {
                strId = strId.ToLowerInvariant();
            }

            return new SEID(strId, isGroup);
        }

        static SecurityMember GetSecurityMemberFromLDAPEntry(
            LdapEntry entry,
            TypeOfLDAPServer typeOfServer,
            string userDisplayNameAttribute)
        {
            bool isGroup = AttributeResolver.IsGroup(entry, typeOfServer);

            string name = isGroup ?
                AttributeResolver.GetGroupName(entry, typeOfServer, userDisplayNameAttribute) :
                AttributeResolver.GetUserName(entry, typeOfServer, userDisplayNameAttribute);

            // A null name makes the entry unusable, so the caller drops it instead of creating a
            // member with no name.
            if (name != null)
                return new SecurityMember(name, isGroup);

            return null;
        }

        internal static SecurityMember GetSecurityMemberFromLdapEntryUsingForcedDisplayNameAttribute(
            LdapEntry entry,
            TypeOfLDAPServer typeOfServer,
            string forcedUserDisplayNameAttribute,
            string forcedGroupDisplayNameAttribute)
        {
            bool isGroup = AttributeResolver.IsGroup(entry, typeOfServer);

            LdapAttribute displayNameAttributeFound = AttributeResolver.GetAttribute(
                isGroup ? forcedGroupDisplayNameAttribute : forcedUserDisplayNameAttribute,
                entry);

            // A missing forced attribute gives null rather than falling back to the default name
            // resolution.
            if (displayNameAttributeFound != null)
                return new SecurityMember(displayNameAttributeFound.StringValue, isGroup);

            return null;
        }

        /// <summary>
        /// All three LDAP helper classes log under the same logger name, so their output shares one
        /// category.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
    }
}
