/*
 * Merges a batch of per-user partial usage into an organization's running per-user totals, which
 * are kept as two parallel lists where Users[i] names UserUsages[i]. Batch entries are matched to
 * existing users by name with case ignored. Matches are added in place, and unmatched entries
 * become new records appended to both lists together.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.Usage
{
    static class UsagePerUserAppender
    {
        internal static void AppendPartialUsage(
            OrganizationPartialUsagePerUser partialUsage,
            OrganizationUsagePerUser usage)
        {
            if (!partialUsage.HasUserUsages())
            {
                return;
            }

            Dictionary<string, UserPartialUsage> newUserPartialUsageMap =
                new Dictionary<string, UserPartialUsage>(
                    StringComparer.OrdinalIgnoreCase);

            foreach (UserPartialUsage userPartialUsage in partialUsage.UserUsages)
            {
                // Add throws if the batch holds the same user twice, even with different casing,
                // such as "Ana" and "ana".
                newUserPartialUsageMap.Add(userPartialUsage.User, userPartialUsage);
            }

            for (int i = 0; i < usage.UserUsages.Count; ++i)
            {
                UserUsage userUsage = usage.UserUsages[i];
                // Relies on Users and UserUsages having the same length and order.
                string user = usage.Users[i];

                UserPartialUsage newUserUsage;
                if (!newUserPartialUsageMap.TryGetValue(user, out newUserUsage))
                {
                    continue;
                }

                // Removing matched users leaves in the map only the users that are new to the
                // organization.
                newUserPartialUsageMap.Remove(user);

                AppendUserUsageData(ref userUsage, newUserUsage);
                // UserUsage is a value type, since the serializer reads it through a pointer, so
                // the updated copy must be written back.
                usage.UserUsages[i] = userUsage;
            }

            foreach (UserPartialUsage newUserPartialUsage in newUserPartialUsageMap.Values)
            {
                UserUsage newUserUsage = new UserUsage();

                AppendUserUsageData(ref newUserUsage, newUserPartialUsage);
                usage.UserUsages.Add(newUserUsage);

                // The record and the name are appended together so the two lists stay aligned. The
                // name is kept with the casing the batch gave it.
                usage.Users.Add(newUserPartialUsage.User);
            }
        }

        static void AppendUserUsageData(ref UserUsage userUsage, UserPartialUsage newUserUsage)
        {
            userUsage.ReceivedBytes += newUserUsage.ReceivedBytes;
            userUsage.SentBytes += newUserUsage.SentBytes;
            userUsage.CheckinsCount += newUserUsage.CheckinsCount;
            userUsage.PullsCount += newUserUsage.PullsCount;
            userUsage.PushesCount += newUserUsage.PushesCount;
            userUsage.DiffsCount += newUserUsage.DiffsCount;
            userUsage.MergesCount += newUserUsage.MergesCount;
            userUsage.BranchExplorersCount += newUserUsage.BranchExplorersCount;
            userUsage.DeletedChangesetsCount += newUserUsage.DeletedChangesetsCount;

            userUsage.IgnoredReceivedBytes += newUserUsage.IgnoredReceivedBytes;
            userUsage.IgnoredSentBytes += newUserUsage.IgnoredSentBytes;
        }
    }
}
