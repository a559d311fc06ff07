/*
 * Builds OR filters that match a directory member by name across several naming attributes, and
 * picks the best entry when several match. AddNameFilter writes one "(|...)" group: the
 * display-name attribute unless it is a standard account attribute, then userPrincipalName for
 * names with '@' or for patterns, then either a configured override with {user} replaced or the
 * account-name conditions. Values are appended exactly as given, so callers escape them first.
 * GetBestLdapEntryForNameFilter then checks the same attributes in a fixed order, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Novell.Directory.Ldap;

using Codice.CM.SEIDInfo;

namespace Codice.CM.Server.LdapProvider
{
    public static class NameFilter
    {
        /// <summary>
        /// Exact-name form: returns a new filter string instead of appending to a caller's builder.
        /// </summary>
        public static string BuildMemberNameFilter(
            string memberName,
            string displayNameAttribute,
            string nameFilterOverride,
            TypeOfLDAPServer typeOfLdapServer)
        {
            StringBuilder filter = new StringBuilder();

            AddMemberNameFilter(
                memberName,
                displayNameAttribute,
                nameFilterOverride,
                typeOfLdapServer,
                filter);

            return filter.ToString();
        }

        /// <summary>
        /// Pattern form: userPrincipalName is always added with the whole text, and a '@' does not
        /// trim the name.
        /// </summary>
        public static void AddPatternNameFilter(
            string memberName,
            string displayNameAttribute,
            string nameFilterOverride,
            TypeOfLDAPServer typeOfLdapServer,
            StringBuilder sb)
        {
            AddNameFilter(
                memberName, 
                displayNameAttribute,
                nameFilterOverride,
                typeOfLdapServer, 
                sb,
                true);
        }

        internal static void AddMemberNameFilter(
            string memberName,
            string displayNameAttribute,
            string nameFilterOverride,
            TypeOfLDAPServer typeOfLdapServer,
            StringBuilder sb)
        {
            AddNameFilter(
                memberName,
                displayNameAttribute, 
                nameFilterOverride,
                typeOfLdapServer, 
                sb,
                false);
        }

        /// <summary>
        /// One result wins as is; otherwise the first entry whose display-name attribute, then
        /// userPrincipalName (only if the name has '@'), then sAMAccountName, uid and cn equals the
        /// name; the last three use the part before '@'; null if none match.
        /// </summary>
        internal static LdapEntry GetBestLdapEntryForNameFilter(
            List<LdapEntry> results,
            string userDisplayNameAttribute,
            string userName)
        {
            if (results.Count == 0)
                return null;

            if (results.Count == 1)
                return results[0];

            LdapEntry entryToUse = null;
            if (!string.IsNullOrEmpty(userDisplayNameAttribute))
            {
                entryToUse = FindResultForAttribute(
                    userDisplayNameAttribute, userName, results);

                if (entryToUse != null)
                    return entryToUse;
            }

            int atSymbolIndex = userName.IndexOf('@');
            if (atSymbolIndex > -1)
            {
                entryToUse = FindResultForAttribute(
                    "userPrincipalName", userName, results);

                if (entryToUse != null)
                    return entryToUse;

                //if the result was not found there, it means that the userName could be
                //in the form user@server.com but the ActiveDirectory had the user and
                //domain in separated attributes, that we try to find in the code below
                userName = userName.Substring(0, atSymbolIndex);
            }

            entryToUse = FindResultForAttribute(
                "sAMAccountName", userName, results);

            if (entryToUse != null)
                return entryToUse;

            entryToUse = FindResultForAttribute(
                "uid", userName, results);

            if (entryToUse != null)
                return entryToUse;
            
            return FindResultForAttribute(
                "cn", userName, results);
        }

        internal static string BuildUserFilterOverride(
            string nameFilterOverride, string username)
        {
            // Replaces every literal {user}; an override without {user} gives the same filter for
            // every name.
            return nameFilterOverride.Replace("{user}", username);
        }

        /// <summary>
        /// Scans in list order and returns the first entry whose value equals the given one,
        /// ignoring case; entries without the attribute are skipped.
        /// </summary>
        private static LdapEntry FindResultForAttribute(
            string attributeName, string attributeValue, List<LdapEntry> results)
        {
            foreach (LdapEntry entry in results)
            {
                LdapAttribute attribute = AttributeResolver.GetAttribute(attributeName, entry);
                if (attribute == null)
                    continue;

                if (!attribute.StringValue.Equals(attributeValue, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                return entry;
            }
            return null;
        }

        private static void AddNameFilter(
            string memberName,
            string displayNameAttribute,
            string nameFilterOverride,
            TypeOfLDAPServer typeOfLdapServer,
            StringBuilder sb,
            bool bIsPattern)
        {
            sb.Append('(').Append('|');
            if (IsDisplayNameAttributeSearchNeeded(displayNameAttribute))
                AddAttributeCondition(displayNameAttribute, memberName, sb);

            int atSymbolIndex = memberName.IndexOf('@');
            // For an exact name such as "ann@corp", this writes
            // (userPrincipalName=ann@corp)(uid=ann@corp) and then the account conditions for
            // "ann"; a pattern gets only userPrincipalName and is not trimmed.
            if (atSymbolIndex > -1 | bIsPattern)
            {
                AddAttributeCondition("userPrincipalName", memberName, sb);

                //if member name is not a pattern, we should add the two
                //expressions next to support both forms of the username
                //user@domain and just user
                //if it's a pattern search, we have not enough info
                if (!bIsPattern)
                {
                    AddAttributeCondition("uid", memberName, sb);
                    memberName = memberName.Substring(0, atSymbolIndex);
                }
            }

            AddNameFilterOrOverride(
                memberName, nameFilterOverride, typeOfLdapServer, sb);

            sb.Append(')');
        }

        /// <summary>
        /// A non-empty override replaces all account conditions; otherwise Active Directory gets
        /// (sAMAccountName=x)(uid=x)(&amp;(!(sAMAccountName=*))(!(uid=*))(cn=x)), so cn matches
        /// only entries without either account attribute; other servers omit the sAMAccountName
        /// parts.
        /// </summary>
        private static void AddNameFilterOrOverride(
            string memberName,
            string nameFilterOverride,
            TypeOfLDAPServer typeOfLdapServer, StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(nameFilterOverride))
            {
                AddNameFilterOverride(memberName, nameFilterOverride, sb);
                return;
            }

            if (typeOfLdapServer == TypeOfLDAPServer.ActiveDirectory)
                AddAttributeCondition("sAMAccountName", memberName, sb);

            AddAttributeCondition("uid", memberName, sb);

            sb.Append('(').Append('&');

            if (typeOfLdapServer == TypeOfLDAPServer.ActiveDirectory)
                sb.Append("(!(sAMAccountName=*))");

            sb.Append("(!(uid=*))");

            AddAttributeCondition("cn", memberName, sb);
            
            sb.Append(')');
        }

        private static void AddNameFilterOverride(
            string memberName, string nameFilterOverride, StringBuilder sb)
        {
            sb.Append(BuildUserFilterOverride(nameFilterOverride, memberName));
        }

        /// <summary>
        /// Skips the display-name condition for sAMAccountName, userPrincipalName or uid, compared
        /// ignoring case, because the other conditions can already include those attributes.
        /// </summary>
        private static bool IsDisplayNameAttributeSearchNeeded(string displayNameAttribute)
        {
            if (string.IsNullOrEmpty(displayNameAttribute))
                return false;

            if (displayNameAttribute.Equals("sAMAccountName",
                StringComparison.OrdinalIgnoreCase))
                return false;

            if (displayNameAttribute.Equals("userPrincipalName",
                StringComparison.OrdinalIgnoreCase))
                return false;

            if (displayNameAttribute.Equals("uid",
                StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Appends (name=value) with no escaping of its own.
        /// </summary>
        private static void AddAttributeCondition(
            string attributeName, string attributeValue, StringBuilder sb)
        {
            sb.Append('(');
            sb.Append(attributeName);
            sb.Append('=');
            sb.Append(attributeValue);
            sb.Append(')');
        }
    }
}
