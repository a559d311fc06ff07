/*
 * Per-user counterpart of the per-repository usage: an organization id and a list of per-user
 * counters. UpdateUsagePerUser hands each organization's entry to
 * UsagePerUserFile.UpdateOrganizationUsage.
 */
using System.Collections.Generic;

namespace Codice.CM.Server.Cloud
{
    public class OrganizationPartialUsagePerUser
    {
        /// <summary>
        /// A null list counts as 0, the same as an empty list.
        /// </summary>
        public int UserUsagesCount
        {
            get
            {
                if (UserUsages != null)
                    return UserUsages.Count;

                return 0;
            }
        }

        /// <summary>
        /// False when the list is null or empty.
        /// </summary>
        public bool HasUserUsages()
        {
            return UserUsages != null && UserUsages.Count > 0;
        }

        public uint OrganizationId;
        public List<UserPartialUsage> UserUsages;
    }

    public class UserPartialUsage
    {
        public string User;

        public uint CheckinsCount;
        public uint PushesCount;
        public uint PullsCount;
        public uint DiffsCount;
        public uint MergesCount;
        public uint BranchExplorersCount;
        public uint DeletedChangesetsCount;

        public ulong SentBytes;
        public ulong ReceivedBytes;
        public ulong IgnoredSentBytes;
        public ulong IgnoredReceivedBytes;
    }
}
