/*
 * Builds LDAP search filter strings and reads identity data from directory entries, with separate
 * rules for Active Directory and for generic LDAP servers. Callers pass the server type to each
 * public method, and the method picks the AD or LDAP branch. Both branches share the same helpers:
 * ScapeFilterToken escapes user input, the Append* helpers write nested filter terms into a
 * StringBuilder, and GetAttribute looks up entry attributes. For AD, users and groups are
 * identified by their objectSid as a string SID. For generic LDAP they are identified by uid or
 * cn. A server type that matches neither branch gets null, false or an empty string instead of a
 * filter.
 */
using System;
using System.Linq;
using System.Text;

using Novell.Directory.Ldap;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;

namespace Codice.CM.Server.LdapProvider
{
    public static class AttributeResolver
    {
        /// <summary>
        /// For AD, seidData is treated as a string SID and turned into escaped bytes. An
        /// unconvertible SID yields null. For LDAP, a non-empty nameFilterOverride replaces the
        /// default filter, which matches the value against either cn or uid. The LDAP value is
        /// escaped, so "a*b" becomes "(|(cn=a\2ab)(uid=a\2ab))".
        /// </summary>
        public static string GetKnownSEIDFilter(string seidData, TypeOfLDAPServer typeOfLDAPServer, string nameFilterOverride)
        {
            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
            {
                string sidBytesFormat = GetSIDFilterFormat(seidData);
                if (sidBytesFormat == null)
                    return null;

                return "(objectSid=" + sidBytesFormat + ")";
            }

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
            {
                if (!string.IsNullOrEmpty(nameFilterOverride))
                    return NameFilter.BuildUserFilterOverride(nameFilterOverride, seidData);

                return "(|(cn=" + ScapeFilterToken(seidData) + ")(uid=" + ScapeFilterToken(seidData) + "))";
            }

            return null;
        }

        /// <summary>
        /// Compares the entry's objectClass values without regard to case. AD needs the single
        /// class "group", while LDAP accepts any of LDAPGroupTypes. An entry with no objectClass
        /// attribute is never a group.
        /// </summary>
        public static bool IsGroup(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer)
        {
            if (entry == null)
                return false;

            LdapAttribute objectClassAttr = GetAttribute("objectClass", entry);

            if (objectClassAttr == null)
                return false;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
            {
                return AttributeListContainsValue(objectClassAttr.StringValueArray, ADGroupType);
            }

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
            {
                return AttributeListContainsAnyOfValues(objectClassAttr.StringValueArray, LDAPGroupTypes);
            }

            return false;
        }

        /// <summary>
        /// On AD the ID is the SID string from objectSid, so it stays fixed when names change. On
        /// LDAP the ID is the same name GetUserName returns: uid first, then cn.
        /// </summary>
        public static string GetUserId(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer)
        {
            if (entry == null)
                return null;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
            {
                return GetEntrySid(entry);
            }

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
            {
                return GetLdapUserName(entry);
            }

            return string.Empty;
        }

        /// <summary>
        /// On AD the name comes from the configured display attribute, falling back to
        /// sAMAccountName when that attribute is absent. Either branch returns null if no candidate
        /// attribute exists.
        /// </summary>
        public static string GetUserName(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer, string userDisplayNameAttribute)
        {
            if (entry == null)
                return null;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
            {
                return GetActiveDirectoryEntryDisplayName(entry, userDisplayNameAttribute);
            }

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
            {
                return GetLdapUserName(entry);
            }

            return string.Empty;
        }

        public static string GetGroupId(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer)
        {
            if (entry == null)
                return null;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
            {
                return GetEntrySid(entry);
            }

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
            {
                return GetLdapGroupName(entry);
            }

            return string.Empty;
        }

        /// <summary>
        /// Mirrors GetGroupId for LDAP: the cn is used as both ID and name. On AD the name follows
        /// the same display-attribute fallback as users.
        /// </summary>
        public static string GetGroupName(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer, string displayNameAttribute)
        {
            if (entry == null)
                return null;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
            {
                return GetActiveDirectoryEntryDisplayName(entry, displayNameAttribute);
            }

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
            {
                return GetLdapGroupName(entry);
            }

            return string.Empty;
        }

        /// <summary>
        /// On LDAP the keys are tried in LDAPGroupMembers order, and the first attribute that
        /// exists wins. A group holding both uniquemember and member values returns only the
        /// uniquemember ones. Null means no membership attribute was found.
        /// </summary>
        public static string[] GetMembers(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer)
        {
            if (entry == null)
                return null;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
            {
                return GetMembersFromKey(entry, ADGroupMember);
            }

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
            {
                foreach (string keyWord in LDAPGroupMembers)
                {
                    string[] members = GetMembersFromKey(entry, keyWord);
                    if (members != null)
                        return members;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a filter for groups that list this entry's DN as a member. Unlike the other
        /// methods, every non-AD type takes the LDAP branch. A null entry gives an empty string
        /// rather than null.
        /// </summary>
        public static string GetUserMembersFilter(LdapEntry entry, TypeOfLDAPServer typeOfLDAPServer)
        {
            if (entry == null)
                return string.Empty;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
            {
                return GetAdUsersMembersFilter(entry);
            }

            return GetLdapUserMembersFilter(entry);
        }

        public static string GetSecurityMemberByNameFilter(
            string name,
            TypeOfLDAPServer typeOfLDAPServer,
            string displayNameAttribute,
            string nameFilterOverride)
        {
            // The name is escaped once here, before any branch, so the filter builders below
            // receive a value that is already safe to embed.
            name = ScapeFilterToken(name);

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
            {
                return GetAdSecurityMemberByNameFilter(name, displayNameAttribute, nameFilterOverride);
            }

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
            {
                return GetLdapSecutiryMemberByNameFilter(name, displayNameAttribute, nameFilterOverride);
            }

            return string.Empty;
        }

        public static string GetGroupFilter(
            string pattern,
            TypeOfLDAPServer typeOfLDAPServer,
            string displayNameAttribute,
            string nameFilterOverride,
            string groupFilterOverride,
            bool matchExact = false)
        {
            // Escaping happens before the override is applied. That way the pattern placed into a
            // custom group filter is escaped too, while the '*' wildcards added afterwards stay
            // real wildcards.
            pattern = ScapeFilterToken(pattern);

            // A configured group filter takes precedence over both built-in AD and LDAP filters,
            // whatever the server type.
            string filter = BuildGroupFilterOverride(groupFilterOverride, pattern, matchExact);
            if (!string.IsNullOrEmpty(filter))
                return filter;

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
            {
                return GetAdGroupFilter(pattern, displayNameAttribute, nameFilterOverride, matchExact);
            }

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
            {
                return GetLdapGroupFilter(pattern, displayNameAttribute, nameFilterOverride, matchExact);
            }

            return string.Empty;
        }

        /// <summary>
        /// Replaces every "{filter}" placeholder in the override. With override "(cn={filter})" and
        /// pattern "dev", a substring search gives "(cn=*dev*)", an exact search gives "(cn=dev)",
        /// and an empty pattern gives "(cn=*)". A null or empty override is returned unchanged,
        /// which tells GetGroupFilter to fall through.
        /// </summary>
        static string BuildGroupFilterOverride(string groupFilterOverride, string pattern, bool matchExact)
        {
            if (string.IsNullOrEmpty(groupFilterOverride))
                return groupFilterOverride;

            if (string.IsNullOrEmpty(pattern))
                return groupFilterOverride.Replace("{filter}", "*");

            return groupFilterOverride.Replace("{filter}",
                matchExact ? pattern : ('*' + pattern + '*'));
        }

        public static string GetUserFilter(
            string pattern,
            TypeOfLDAPServer typeOfLDAPServer,
            string displayNameAttribute,
            string nameFilterOverride)
        {
            // Unlike GetGroupFilter, user searches have no exact-match option and no whole-filter
            // override. The builders always wrap the pattern in '*' wildcards.
            pattern = ScapeFilterToken(pattern);

            if (typeOfLDAPServer == TypeOfLDAPServer.ActiveDirectory)
            {
                return GetAdUserFilter(pattern, displayNameAttribute, nameFilterOverride);
            }

            if (typeOfLDAPServer == TypeOfLDAPServer.LDAP)
            {
                return GetLdapUserFilter(pattern, displayNameAttribute, nameFilterOverride);
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes each SID byte as a backslash plus two upper-case hex digits, the escaped binary
        /// form an objectSid filter value needs. Bytes 1 and 5 become "\01\05". Null is returned
        /// when SidConverter cannot convert the string.
        /// </summary>
        public static string GetSIDFilterFormat(string sid)
        {
            sbyte[] sbyteSidArray = SidConverter.ConvertToSbyteSid(sid);
            if (sbyteSidArray == null)
                return null;

            System.Text.StringBuilder sidBytesFormat = new System.Text.StringBuilder();

            for (int i = 0; i < sbyteSidArray.Length; ++i)
            {
                sidBytesFormat.AppendFormat("\\{0:X2}", sbyteSidArray[i]);
            }

            return sidBytesFormat.ToString();
        }

        // From https://www.ietf.org/rfc/rfc2254.txt
        // If a value should contain any of the following
        // characters
        // Character       ASCII value
        // ---------------------------
        // *               0x2a
        // (               0x28
        // )               0x29
        // \               0x5c
        // NUL             0x00
        // The character must be encoded as the backslash '\'
        // character (ASCII 0x5c) followed by the two hexadecimal
        // digits representing the ASCII value of the encoded
        // character.       
        public static string ScapeFilterToken(string token)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(token))
                return token;

            // Backslash must be replaced first. Otherwise the backslashes introduced by the later
            // replacements would be escaped a second time, turning "*" into "\5c2a".
            string scapedToken = token.Replace("\\", "\\5c");
            scapedToken = scapedToken.Replace("*", "\\2a");
            scapedToken = scapedToken.Replace("(", "\\28");
            scapedToken = scapedToken.Replace(")", "\\29");
            // Besides the characters listed above, '/' is also encoded, as \2f. So "a/(b)" becomes
            // "a\2f\28b\29".
            scapedToken = scapedToken.Replace(@"/", @"\2f");
            scapedToken = scapedToken.Replace("\0", "\\00");

            return scapedToken;
        }

        internal static string GetActiveDirectoryEntryDisplayName(
            LdapEntry entry,
            string displayNameAttribute)
        {
            LdapAttribute entryDisplayName = GetAttribute(displayNameAttribute, entry);

            if (entryDisplayName == null)
                entryDisplayName = GetAttribute("sAMAccountName", entry);

            // Returns only the first value of the chosen attribute. Null means neither the
            // configured attribute nor sAMAccountName is present.
            return entryDisplayName != null ? entryDisplayName.StringValue : null;
        }

        /// <summary>
        /// Converts the binary objectSid to its string form so IDs can be compared and stored as
        /// text. Entries without objectSid give null.
        /// </summary>
        internal static string GetEntrySid(LdapEntry entry)
        {
            LdapAttribute objectSid = GetAttribute("objectSid", entry);
            if (objectSid == null)
                return null;

            byte[] rawData = GetRawSid(entry);

            return SidConverter.ConvertToStringSid(rawData);
        }

        /// <summary>
        /// Missing attributes come back as null rather than throwing, and every caller in this
        /// class relies on that null check.
        /// </summary>
        internal static LdapAttribute GetAttribute(string attributeName, LdapEntry entry)
        {
            if (entry.GetAttributeSet().TryGetValue(attributeName, out LdapAttribute attribute))
            {
                return attribute;
            }

            return null;
        }

        /// <summary>
        /// Produces
        /// (&amp;(|(objectClass=groupofuniquenames)(objectClass=posixGroup)(objectClass=group))(|(uniquemember=DN)(memberUid=DN)(member=DN))).
        /// This matches a group whichever of the three membership attributes it uses.
        /// </summary>
        static string GetLdapUserMembersFilter(LdapEntry entry)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("(").Append("&");
            AppendObjectClassFilter(sb, LDAPGroupTypes);
            AppendLdapMembersFilter(LDAPGroupMembers, EscapeDistinguishedName(entry.Dn), sb);
            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// On AD the DN is read from the distinguishedName attribute rather than entry.Dn. Only
        /// "member" is checked, as AD groups use that single membership attribute.
        /// </summary>
        static string GetAdUsersMembersFilter(LdapEntry entry)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("(").Append("&");
            AppendObjectClassFilter(sb, ADGroupType);
            AppendFieldCondition(
                ADGroupMember,
                EscapeDistinguishedName(GetAttribute("distinguishedName", entry).StringValue),
                sb);
            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Output shape: (&amp;(&amp;(|(objectClass=group))NAME)(!(objectClass=computer))). The
        /// outer term excludes computer objects. An empty pattern leaves out the name term, so
        /// every group matches.
        /// </summary>
        static string GetAdGroupFilter(
            string pattern,
            string displayNameAttribute,
            string nameFilterOverride,
            bool matchExact)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("(").Append("&");

            sb.Append("(").Append("&");
            AppendObjectClassFilter(sb, ADGroupType);
            if (!string.IsNullOrEmpty(pattern))
                NameFilter.AddPatternNameFilter(
                    matchExact ? pattern : ('*' + pattern + '*'),
                    displayNameAttribute,
                    nameFilterOverride,
                    TypeOfLDAPServer.ActiveDirectory, sb);
            sb.Append(")");

            sb.Append("(!(objectClass=computer))");
            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// The LDAP variant needs no computer exclusion and has one fewer nesting level:
        /// (&amp;(|group classes)NAME).
        /// </summary>
        static string GetLdapGroupFilter(
            string pattern,
            string displayNameAttribute,
            string nameFilterOverride,
            bool matchExact)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("(").Append("&");

            AppendObjectClassFilter(sb, LDAPGroupTypes);

            if (!string.IsNullOrEmpty(pattern))
                NameFilter.AddPatternNameFilter(
                    matchExact ? pattern : ('*' + pattern + '*'),
                    displayNameAttribute,
                    nameFilterOverride,
                    TypeOfLDAPServer.LDAP, sb);

            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Matches any of the LDAPUserTypes classes, so an entry with any of these classes counts
        /// as a user. The name is always matched as a substring.
        /// </summary>
        static string GetLdapUserFilter(
            string pattern,
            string displayNameAttribute,
            string nameFilterOverride)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("(").Append("&");
            AppendObjectClassFilter(sb, LDAPUserTypes);
            if (!string.IsNullOrEmpty(pattern))
                NameFilter.AddPatternNameFilter(
                    "*" + pattern + "*", displayNameAttribute, nameFilterOverride,
                    TypeOfLDAPServer.LDAP, sb);

            sb.Append(")");
            return sb.ToString();
        }

        static string GetAdUserFilter(
            string pattern,
            string displayNameAttribute,
            string nameFilterOverride)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("(").Append("&");

            sb.Append("(").Append("&");
            AppendObjectClassFilter(sb, ADUserType);
            if (!string.IsNullOrEmpty(pattern))
                NameFilter.AddPatternNameFilter(
                    "*" + pattern + "*", displayNameAttribute, nameFilterOverride,
                    TypeOfLDAPServer.ActiveDirectory, sb);
            sb.Append(")");

            sb.Append("(!(objectClass=computer))");
            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// ORs a user branch and a group branch that share the same exact-name condition. This lets
        /// one search find a security member whether it is a user or a group.
        /// </summary>
        static string GetLdapSecutiryMemberByNameFilter(
            string name,
            string displayNameAttribute,
            string nameFilterOverride)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("(").Append("|");

            sb.Append("(").Append("&");
            AppendObjectClassFilter(sb, LDAPUserTypes);
            NameFilter.AddMemberNameFilter(
                name,
                displayNameAttribute,
                nameFilterOverride,
                TypeOfLDAPServer.LDAP, sb);
            sb.Append(")");

            sb.Append("(").Append("&");
            AppendObjectClassFilter(sb, LDAPGroupTypes);
            NameFilter.AddMemberNameFilter(
                name,
                displayNameAttribute,
                nameFilterOverride,
                TypeOfLDAPServer.LDAP, sb);
            sb.Append(")");

            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Same user-or-group OR as the LDAP version, wrapped in an AND that also excludes
        /// objectClass=computer.
        /// </summary>
        static string GetAdSecurityMemberByNameFilter(
            string name,
            string displayNameAttribute,
            string nameFilterOverride)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("(").Append("&");

            sb.Append("(").Append("|");

            sb.Append("(").Append("&");
            AppendObjectClassFilter(sb, ADUserType);
            NameFilter.AddMemberNameFilter(
                name,
                displayNameAttribute,
                nameFilterOverride,
                TypeOfLDAPServer.ActiveDirectory, sb);
            sb.Append(")");

            sb.Append("(").Append("&");
            AppendObjectClassFilter(sb, ADGroupType);
            NameFilter.AddMemberNameFilter(
                name,
                displayNameAttribute,
                nameFilterOverride,
                TypeOfLDAPServer.ActiveDirectory, sb);
            sb.Append(")");

            sb.Append(")");

            sb.Append("(!(objectClass=computer))");

            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Writes (|(objectClass=a)(objectClass=b)...). With a single class this is still wrapped
        /// in an OR, which is valid filter syntax.
        /// </summary>
        static void AppendObjectClassFilter(StringBuilder sb, params string[] allowedClasses)
        {
            sb.Append("(|");

            foreach (string allowedClass in allowedClasses)
            {
                AppendFieldCondition("objectClass", allowedClass, sb);
            }

            sb.Append(")");
        }

        static void AppendLdapMembersFilter(string[] keyList, string value, StringBuilder sb)
        {
            sb.Append("(|");
            foreach (string key in keyList)
            {
                AppendFieldCondition(key, value, sb);
            }

            sb.Append(")");
        }

        /// <summary>
        /// Values are written verbatim, so callers must escape them beforehand, as every
        /// user-supplied value here is.
        /// </summary>
        static void AppendFieldCondition(string field, string value, StringBuilder sb)
        {
            sb.Append("(");
            sb.Append(field);
            sb.Append("=");
            sb.Append(value);
            sb.Append(")");
        }

        /// <summary>
        /// Returns the raw bytes of objectSid, or null when the attribute is absent.
        /// </summary>
        static byte[] GetRawSid(LdapEntry entry)
        {
            LdapAttribute objectSid = GetAttribute("objectSid", entry);
            if (objectSid != null)
                return objectSid.ByteValue;

            return null;
        }

        /// <summary>
        /// Prefers uid and falls back to cn. Both user ID and user name on LDAP come from here, so
        /// the two values are always equal.
        /// </summary>
        static string GetLdapUserName(LdapEntry entry)
        {
            LdapAttribute userId = GetAttribute("uid", entry);

            if (userId != null)
                return userId.StringValue;

            LdapAttribute commonName = GetAttribute("cn", entry);

            return commonName != null ? commonName.StringValue : null;
        }

        static string GetLdapGroupName(LdapEntry entry)
        {
            LdapAttribute commonName = GetAttribute("cn", entry);

            return commonName != null ? commonName.StringValue : null;
        }

        /// <summary>
        /// True if any value in valuesToCheck appears in values, compared case-insensitively.
        /// </summary>
        static bool AttributeListContainsAnyOfValues(string[] values, string[] valuesToCheck)
        {
            return valuesToCheck.Any(valueToCheck =>
                AttributeListContainsValue(values, valueToCheck));
        }

        static bool AttributeListContainsValue(string[] values, string valueToCheck)
        {
            return values.Any(val =>
                string.Equals(val, valueToCheck, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Member DNs are inserted as filter values, so characters such as '(' or '*' inside a DN
        /// must be escaped.
        /// </summary>
        static string EscapeDistinguishedName(string name)
        {
            // '\' chars, like in CN=lastname\, firstname, are escaped by ScapeFilterToken
            return ScapeFilterToken(name);
        }

        static string[] GetMembersFromKey(LdapEntry entry, string key)
        {
            if (entry == null)
                return null;

            LdapAttribute attribute = GetAttribute(key, entry);

            if (attribute != null)
                return attribute.StringValueArray;

            return null;
        }

        /// <summary>
        /// The order matters: GetMembers returns the first of these attributes present on an entry.
        /// </summary>
        static readonly string[] LDAPGroupMembers =
            new string[] { "uniquemember", "memberUid", "member" };

        static readonly string[] LDAPGroupTypes =
            new string[] { "groupofuniquenames", "posixGroup", "group"};

        static readonly string[] LDAPUserTypes = new string[]{
                "person",
                "posixAccount",
                "account",
                "user",
                "organizationalPerson",
                "organizationalRole"};

        const string ADGroupMember = "member";
        const string ADGroupType = "group";
        const string ADUserType = "user";
    }
}
