/*
 * Holds a SEID together with its cached group list and the UTC time that list was taken. A known
 * member has no groups and MinValue as its date. A member built with groups is stamped with the
 * current time. UpdateUser replaces the SEID but keeps the groups and their date. Group comparison
 * treats null and empty lists as equal; otherwise it needs equal counts and each group present in
 * the other list.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace SecurityManager.Users
{
    internal class MemberInfo
    {
        internal static MemberInfo BuildKnownMember(SEID seid)
        {
            // A null list with MinValue marks groups as never loaded, so AreGroupsInitialized is
            // false.
            return new MemberInfo(seid, null, System.DateTime.MinValue);
        }

        internal static MemberInfo BuildMemberWithGroups(
            SEID seid, IList<SEID> groups)
        {
            return new MemberInfo(seid, groups, System.DateTime.UtcNow);
        }

        internal static MemberInfo UpdateUser(SEID user, MemberInfo member)
        {
            return new MemberInfo(user, member.mGroups, member.mUtcGroupsDate);
        }

        /// <summary>
        /// Returns a copy callers may change. It throws when the groups were never set, so check
        /// AreGroupsInitialized first.
        /// </summary>
        internal List<SEID> GetGroupsClone()
        {
            return new List<SEID>(mGroups);
        }

        internal bool ContainsGroup(SEID group)
        {
            return mGroups.Contains(group);
        }

        internal bool HasSameGroups(MemberInfo member)
        {
            return CheckSameGroups.AreSameGroups(mGroups, member);
        }

        internal bool AreGroupsInitialized { get { return mGroups != null; } }

        internal SEID Seid { get { return mSeid; } }
        internal System.DateTime UtcGroupsDate { get { return mUtcGroupsDate; } }

        private MemberInfo(
            SEID seid, IList<SEID> groups, System.DateTime utcGroupsDate)
        {
            mUtcGroupsDate = utcGroupsDate;
            mSeid = seid;
            mGroups = groups;
        }

        static class CheckSameGroups
        {
            internal static bool AreSameGroups(IList<SEID> groups, MemberInfo member)
            {
                if (IsEmptyGroupsList(groups))
                    return IsEmptyGroupsList(member.mGroups);

                if (IsEmptyGroupsList(member.mGroups))
                    return false;

                // Checks count plus containment only. For example, [A, A] against [A, B] passes,
                // since both counts are 2 and A is found each time.
                if (groups.Count != member.mGroups.Count)
                    return false;

                foreach (SEID group in groups)
                {
                    if (!member.ContainsGroup(group))
                        return false;
                }

                return true;
            }

            static bool IsEmptyGroupsList(IList<SEID> groups)
            {
                if (groups == null)
                    return true;

                if (groups.Count == 0)
                    return true;

                return false;
            }
        }

        readonly SEID mSeid;
        readonly IList<SEID> mGroups;
        readonly System.DateTime mUtcGroupsDate;
    }
}
