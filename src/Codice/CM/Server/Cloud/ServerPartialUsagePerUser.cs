/*
 * Keeps per-user usage records in memory, keyed by organization id and then by user name, with
 * user names matched case-insensitively. Records are created on first access and collected as one
 * entry per organization. The store is dropped wholesale at the end of a period. Nothing here
 * locks, so callers must serialize access.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Cloud
{
    static class ServerPartialUsagePerUser
    {
        internal static void ClearOrganization(uint orgId)
        {
            if (mCurrentUserUsages.ContainsKey(orgId))
                mCurrentUserUsages.Remove(orgId);
        }

        /// <summary>
        /// Returns null instead of an empty list when no organization has user records.
        /// </summary>
        internal static List<OrganizationPartialUsagePerUser> GetPartialUsage()
        {
            List <OrganizationPartialUsagePerUser> result =
                new List<OrganizationPartialUsagePerUser>();

            foreach (KeyValuePair<uint, Dictionary<string, UserPartialUsage>> item in
                mCurrentUserUsages)
            {
                OrganizationPartialUsagePerUser orgUsage =
                    new OrganizationPartialUsagePerUser();

                orgUsage.OrganizationId = item.Key;
                orgUsage.UserUsages = new List<UserPartialUsage>(item.Value.Values);

                result.Add(orgUsage);
            }

            if (result.Count == 0)
                return null;

            return result;
        }

        internal static UserPartialUsage GetPartialUserUsage(
            uint orgId,
            string user)
        {
            Dictionary<string, UserPartialUsage> usages;
            if (!mCurrentUserUsages.TryGetValue(orgId, out usages))
            {
                // With OrdinalIgnoreCase, "Alice" and "alice" share one record. Its User field
                // keeps the spelling from the first call.
                usages = new Dictionary<string, UserPartialUsage>(
                    StringComparer.OrdinalIgnoreCase);
                mCurrentUserUsages[orgId] = usages;
            }

            UserPartialUsage result;
            // A null user would make TryGetValue throw. The callers in ServerPartialUsage skip
            // null and empty names before reaching this.
            if (!usages.TryGetValue(user, out result))
            {
                result = new UserPartialUsage();
                result.User = user;
                usages[user] = result;
            }
            return result;
        }

        /// <summary>
        /// Replacing the map leaves the lists already returned by GetPartialUsage unaffected.
        /// </summary>
        internal static void ClearCurrentUsage()
        {
            mCurrentUserUsages = new Dictionary<uint, Dictionary<string, UserPartialUsage>>();
        }

        static Dictionary<uint, Dictionary<string, UserPartialUsage>> mCurrentUserUsages =
            new Dictionary<uint, Dictionary<string, UserPartialUsage>>();
    }
}
