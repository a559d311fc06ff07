/*
 * Models security identities. SEID pairs an identifier string with a group flag and an optional
 * password. SEIDConsts supplies well-known SEIDs and their localized display names. SecurityMember
 * is a plain name and group pair, and the translation table maps old names to new ones. Equality
 * for both SEID and SecurityMember compares the identifier and group flag only.
 */
using System;

namespace Codice.CM.Common
{
    public class SEIDConsts
    {
        /// <summary>
        /// EVERYBODY_SEID_DATA is a const, so its value is fixed at compile time and usable here
        /// even though it is declared further down.
        /// </summary>
        public static readonly SEID EVERYBODY_SEID = new SEID(EVERYBODY_SEID_DATA, false);
        public static readonly SEID NOTGROUPED_USERS = new SEID("NOT_GROUPED_USERS", true);
        public static readonly SEID OWNER_SEID = new SEID("OWNER", false);
        public static readonly SEID SYSTEM_SEID = new SEID("SYSTEM", false);

        public static readonly string EVERYBODY_SEID_NAME = CommonTypesLocalization.GetString(CommonTypesLocalization.Name.EverybodyKey);
        public static readonly string EVERYBODY_SEID_SHORT_NAME = "all";
        public static readonly string NOTGROUPED_USERS_NAME = CommonTypesLocalization.GetString(CommonTypesLocalization.Name.NotGroupedUsersKey);
        public static readonly string OWNER_SEID_NAME = CommonTypesLocalization.GetString(CommonTypesLocalization.Name.OwnerKey);

        const string EVERYBODY_SEID_DATA = "EVERY_USER_OR_GROUP";
    }

    [Serializable]
    public class SEIDTranslationTable
    {
        public SEIDTranslationEntry[] Entries;
    }

    [Serializable]
    public class SEIDTranslationEntry
    {
        public string OldName;
        public string NewName;
    }

    [Serializable]
    public class SecurityMember
    {
        public string Name;
        public bool IsGroup;

        public SecurityMember(string name, bool isGroup)
        {
            Name = name;
            IsGroup = isGroup;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is SecurityMember))
                return false;

            SecurityMember other = (SecurityMember)obj;

            // Uses the culture-sensitive, case-sensitive string.Compare, and both name and group
            // flag must match.
            return string.Compare(Name, other.Name) == 0
                && IsGroup == other.IsGroup;
        }

        public override int GetHashCode()
        {
            return (Name.GetHashCode() ^ IsGroup.GetHashCode());
        }
    }

    [Serializable]
    public class SEID
        : ICloneable
    {
        public SEID()
        {
        }

        public SEID(string data, bool bIsGroup)
        {
            mData = data;
            mbIsGroup = bIsGroup;
        }

        public SEID(string data, bool bIsGroup, string password)
        {
            mData = data;
            mbIsGroup = bIsGroup;
            mPassword = password;
        }

        public override bool Equals(object obj)
        {
            if (obj is SEID)
            {
                SEID other = (SEID)obj;
                // The password is not part of equality, so the same identity with different
                // passwords compares equal and hashes the same.
                return other.mData == mData && other.mbIsGroup == mbIsGroup;
            }
            else
            {
                return false;
            }
        }

        public bool EqualsWithPassword(object obj)
        {
            // The cast is reached only after Equals returned true, which happens only for a SEID.
            return Equals(obj) && ((SEID)obj).mPassword == mPassword;
        }

        public override int GetHashCode()
        {
            if (!mbCalculatedHashCode) {
                // Computed once and cached; mData and mbIsGroup are set only in constructors, so
                // the cache stays valid, e.g. "OWNER" and false hash the string "OWNER?False".
                mHashCode = (mData + "?" + mbIsGroup).GetHashCode();
                mbCalculatedHashCode = true;
            }
            return mHashCode;
        }

        public bool IsGroup
        {
            get { return mbIsGroup; }
        }

        public string Data
        {
            get { return mData; }
        }

        public string Password
        {
            get { return mPassword; }
        }

        public object Clone()
        {
            return new SEID(mData, mbIsGroup, mPassword);
        }

        string mData;
        bool mbIsGroup;
        /// <summary>
        /// Two-argument constructors leave the password empty; the parameterless one also leaves
        /// mData null.
        /// </summary>
        string mPassword = string.Empty;

        /// <summary>
        /// Not serialized, so a deserialized SEID starts with the flag false and recomputes its
        /// hash on first use.
        /// </summary>
        [NonSerialized]
        bool mbCalculatedHashCode = false;
        [NonSerialized]
        int mHashCode;
    }
}
