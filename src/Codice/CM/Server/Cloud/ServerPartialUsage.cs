/*
 * Accumulates usage counters per organization in memory, in two helper stores: one per repository
 * and one per user. Every recording method does nothing for organization 0 and runs under one
 * shared lock. Each call finds or creates the matching repository record, or the
 * organization-level byte totals when no repository is given, and adjusts it. Operation counts and
 * traffic also update a per-user record, but only when a user name is present.
 * GetPartialRepositoryUsages and GetPartialUserUsages read their store and reset it under the same
 * lock, so no change can fall between the read and the reset. The two stores are drained by
 * separate calls, so each can be collected on its own schedule.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Cloud
{
    public static class ServerPartialUsage
    {
        /// <summary>
        /// Drops both the repository and the user records of one organization, and any counts not
        /// yet collected are lost. Both removals happen under the lock, so no concurrent add can
        /// run between them and leave one store cleared and the other refilled.
        /// </summary>
        public static void ClearOrganization(uint orgId)
        {
            lock (mLock)
            {
                ServerPartialUsagePerRepository.ClearOrganization(orgId);
                ServerPartialUsagePerUser.ClearOrganization(orgId);
            }
        }

        /// <summary>
        /// Records traffic for one repository and, when a user is named, for that user as well. The
        /// repository record is created on first use.
        /// </summary>
        public static void AddNetworkTraffic(
            uint orgId,
            string user,
            RepId repId,
            ulong receivedBytes,
            ulong sentBytes)
        {
            // Organization 0 is never recorded, so this and every other recording method returns
            // at once for it.
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.ReceivedBytes += receivedBytes;
                repUsage.SentBytes += sentBytes;

                // A null or empty user skips only the per-user part, and the repository totals
                // above are still updated.
                AddUserNetworkTraffic(orgId, user, receivedBytes, sentBytes);
            }
        }

        /// <summary>
        /// Traffic with no repository goes to the organization-level totals, which GetPartialUsage
        /// reports as the NoRepositoryRelated fields rather than under any repository.
        /// </summary>
        public static void AddNetworkTraffic(
            uint orgId,
            string user,
            ulong receivedBytes,
            ulong sentBytes)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.TransferredBytes repUsage =
                    ServerPartialUsagePerRepository.GetOrganizationTransferredBytes(
                        orgId);

                repUsage.ReceivedBytes += receivedBytes;
                repUsage.SentBytes += sentBytes;

                AddUserNetworkTraffic(orgId, user, receivedBytes, sentBytes);
            }
        }

        /// <summary>
        /// Ignored traffic is added to its own counters and never to ReceivedBytes or SentBytes, so
        /// a report can show the two kinds apart.
        /// </summary>
        public static void AddIgnoredNetworkTraffic(
            uint orgId,
            string user,
            RepId repId,
            ulong receivedBytes,
            ulong sentBytes)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.IgnoredReceivedBytes += receivedBytes;
                repUsage.IgnoredSentBytes += sentBytes;

                AddUserIgnoredNetworkTraffic(
                    orgId, user, receivedBytes, sentBytes);
            }
        }

        /// <summary>
        /// Organization-level form of the ignored-traffic recorder. It follows the same split as
        /// the repository form above.
        /// </summary>
        public static void AddIgnoredNetworkTraffic(
            uint orgId,
            string user,
            ulong receivedBytes,
            ulong sentBytes)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.TransferredBytes repUsage =
                    ServerPartialUsagePerRepository.GetOrganizationTransferredBytes(
                        orgId);

                repUsage.IgnoredReceivedBytes += receivedBytes;
                repUsage.IgnoredSentBytes += sentBytes;

                AddUserIgnoredNetworkTraffic(
                    orgId, user, receivedBytes, sentBytes);
            }
        }

        /// <summary>
        /// DataSize only grows here, and RemoveDataBytes does not subtract from it.
        /// </summary>
        public static void AddDataBytes(uint orgId, RepId repId, ulong bytes)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.DataSize += bytes;
            }
        }

        /// <summary>
        /// A removal is added to DeletedDataSize instead of being taken off DataSize. Example:
        /// adding 500 and then removing 200 in one period reports DataSize 500 and DeletedDataSize
        /// 200.
        /// </summary>
        public static void RemoveDataBytes(uint orgId, RepId repId, ulong bytes)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.DeletedDataSize += bytes;
            }
        }

        /// <summary>
        /// The user name comes from seid.Data. The repository counter is always raised first, and
        /// the per-user counter only when that name is non-empty. The same order holds in every
        /// Add*Operation method below.
        /// </summary>
        public static void AddCheckinOperation(uint orgId, RepId repId, SEID seid)
        {
            if (orgId == 0)
                return;

            string user = seid.Data;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.CheckinsCount++;

                // Returning from inside the lock block still releases the lock. The repository
                // increment above has already been kept.
                if (string.IsNullOrEmpty(user))
                    return;

                UserPartialUsage orgUsage =
                    ServerPartialUsagePerUser.GetPartialUserUsage(orgId, user);

                orgUsage.CheckinsCount++;
            }
        }

        /// <summary>
        /// Counts a push for the repository and, when a user name is present, for that user.
        /// </summary>
        public static void AddPushOperation(uint orgId, RepId repId, SEID seid)
        {
            if (orgId == 0)
                return;

            string user = seid.Data;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.PushesCount++;

                if (string.IsNullOrEmpty(user))
                    return;

                UserPartialUsage orgUsage =
                    ServerPartialUsagePerUser.GetPartialUserUsage(orgId, user);

                orgUsage.PushesCount++;
            }
        }

        /// <summary>
        /// Counts a pull in the same way as AddPushOperation.
        /// </summary>
        public static void AddPullOperation(uint orgId, RepId repId, SEID seid)
        {
            if (orgId == 0)
                return;

            string user = seid.Data;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.PullsCount++;

                if (string.IsNullOrEmpty(user))
                    return;

                UserPartialUsage orgUsage =
                    ServerPartialUsagePerUser.GetPartialUserUsage(orgId, user);

                orgUsage.PullsCount++;
            }
        }

        /// <summary>
        /// Counts a diff in the same way as AddPushOperation.
        /// </summary>
        public static void AddDiffOperation(uint orgId, RepId repId, SEID seid)
        {
            if (orgId == 0)
                return;

            string user = seid.Data;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.DiffsCount++;

                if (string.IsNullOrEmpty(user))
                    return;

                UserPartialUsage orgUsage =
                    ServerPartialUsagePerUser.GetPartialUserUsage(orgId, user);

                orgUsage.DiffsCount++;
            }
        }

        /// <summary>
        /// Counts a branch explorer request in the same way as AddPushOperation.
        /// </summary>
        public static void AddBranchExplorerOperation(uint orgId, RepId repId, SEID seid)
        {
            if (orgId == 0)
                return;

            string user = seid.Data;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.BranchExplorersCount++;

                if (string.IsNullOrEmpty(user))
                    return;

                UserPartialUsage orgUsage =
                    ServerPartialUsagePerUser.GetPartialUserUsage(orgId, user);

                orgUsage.BranchExplorersCount++;
            }
        }

        /// <summary>
        /// Counts a merge in the same way as AddPushOperation.
        /// </summary>
        public static void AddMergeOperation(uint orgId, RepId repId, SEID seid)
        {
            if (orgId == 0)
                return;

            string user = seid.Data;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.MergesCount++;

                if (string.IsNullOrEmpty(user))
                    return;

                UserPartialUsage orgUsage =
                    ServerPartialUsagePerUser.GetPartialUserUsage(orgId, user);

                orgUsage.MergesCount++;
            }
        }

        /// <summary>
        /// Counts a deleted changeset as an operation. This counter is separate from
        /// ChangesetsCount, which RemoveChangeset lowers.
        /// </summary>
        public static void AddDeletedChangesetOperation(uint orgId, RepId repId, SEID seid)
        {
            if (orgId == 0)
                return;

            string user = seid.Data;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.DeletedChangesetsCount++;

                if (string.IsNullOrEmpty(user))
                    return;

                UserPartialUsage orgUsage =
                    ServerPartialUsagePerUser.GetPartialUserUsage(orgId, user);

                orgUsage.DeletedChangesetsCount++;
            }
        }

        /// <summary>
        /// Returns everything collected since the last call and starts a new period. The result is
        /// null, not an empty list, when nothing was recorded.
        /// </summary>
        public static List<OrganizationPartialUsagePerRepository> GetPartialRepositoryUsages()
        {
            lock (mLock)
            {
                List<OrganizationPartialUsagePerRepository> result =
                    ServerPartialUsagePerRepository.GetPartialUsage();

                // ClearCurrentUsage swaps in new dictionaries instead of emptying the old ones.
                // The records returned are no longer reachable from the store, and later additions
                // start fresh records.
                ServerPartialUsagePerRepository.ClearCurrentUsage();

                return result;
            }
        }

        /// <summary>
        /// Per-user counterpart of GetPartialRepositoryUsages. It also returns null when empty and
        /// resets only the user store.
        /// </summary>
        public static List<OrganizationPartialUsagePerUser> GetPartialUserUsages()
        {
            lock (mLock)
            {
                List<OrganizationPartialUsagePerUser> result =
                    ServerPartialUsagePerUser.GetPartialUsage();

                ServerPartialUsagePerUser.ClearCurrentUsage();

                return result;
            }
        }

        /// <summary>
        /// Returns a new dictionary for one organization and leaves the store as it is. Adding or
        /// removing entries in the result has no effect on the store, and an organization with no
        /// records yields an empty dictionary.
        /// </summary>
        public static Dictionary<RepId, RepositoryPartialUsage> GetPartialRepositoryUsagesWithoutClearing(
            uint orgId)
        {
            lock (mLock)
            {
                return ServerPartialUsagePerRepository.GetPartialRepositoryUsages(orgId);
            }
        }

        /// <summary>
        /// Branch, changeset, revision and large-file counters hold changes within the period
        /// rather than totals. The Add methods add the given count as it is.
        /// </summary>
        public static void AddBranches(uint orgId, RepId repId, int count)
        {
            if (orgId == 0)
                return;

            lock(mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.BranchesCount += count;
            }
        }

        /// <summary>
        /// Lowers the counter by one. On a freshly created record this leaves it one below its
        /// starting value, so the value is a change, not a total.
        /// </summary>
        public static void RemoveBranch(uint orgId, RepId repId)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.BranchesCount--;
            }
        }

        /// <summary>
        /// Adds the given count to the changeset counter of this period.
        /// </summary>
        public static void AddChangesets(uint orgId, RepId repId, int count)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.ChangesetsCount += count;
            }
        }

        /// <summary>
        /// Lowers the changeset counter by one, in the same way as RemoveBranch.
        /// </summary>
        public static void RemoveChangeset(uint orgId, RepId repId)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.ChangesetsCount--;
            }
        }

        /// <summary>
        /// Adds the given count to the revision counter of this period.
        /// </summary>
        public static void AddRevisions(uint orgId, RepId repId, int count)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.RevisionsCount += count;
            }
        }

        /// <summary>
        /// Subtracts the given count from the revision counter of this period.
        /// </summary>
        public static void RemoveRevisions(uint orgId, RepId repId, int count)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.RevisionsCount -= count;
            }
        }

        /// <summary>
        /// Adds the given count to the counter of files over 100 MB.
        /// </summary>
        public static void AddFilesOver100Mb(uint orgId, RepId repId, int count)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.FilesOver100MBCount += count;
            }
        }

        /// <summary>
        /// Subtracts the given count from the counter of files over 100 MB.
        /// </summary>
        public static void RemoveFilesOver100Mb(uint orgId, RepId repId, int count)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.FilesOver100MBCount -= count;
            }
        }

        /// <summary>
        /// Only checks whether a record exists and, unlike the other methods, never creates one.
        /// Organization 0 always gives false.
        /// </summary>
        public static bool HasPartialUsage(uint orgId, RepId repId)
        {
            if (orgId == 0)
                return false;

            lock (mLock)
            {
                return ServerPartialUsagePerRepository.HasPartialRepositoryUsage(orgId, repId);
            }
        }

        /// <summary>
        /// Fills in the identifying fields, creating the record if the repository has not been seen
        /// in this period. Counters already gathered in the record are kept.
        /// </summary>
        public static void RegisterRepository(
            uint orgId,
            RepId repId,
            RepositoryType repoType,
            Guid projectId)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.RepId = repId;
                repUsage.RepoType = repoType;
                repUsage.ProjectId = projectId;
            }
        }

        /// <summary>
        /// Marks the repository deleted and zeroes its size and count changes, so earlier adds in
        /// this period are discarded. DeletedDataSize, traffic and operation counts are kept. Adds
        /// made after this call accumulate again on the same record.
        /// </summary>
        public static void SetDeleted(uint orgId, RepId repId)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.WasDeleted = true;

                repUsage.DataSize = 0;
                repUsage.BranchesCount = 0;
                repUsage.ChangesetsCount = 0;
                repUsage.RevisionsCount = 0;
                repUsage.FilesOver100MBCount = 0;
            }
        }

        /// <summary>
        /// Changes only the project id, creating the record if needed. Nothing else in the record
        /// is touched.
        /// </summary>
        public static void SetNewProjectId(
            uint orgId,
            RepId repId,
            Guid newProjectId)
        {
            if (orgId == 0)
                return;

            lock (mLock)
            {
                RepositoryPartialUsage repUsage =
                    ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        orgId, repId);

                repUsage.ProjectId = newProjectId;
            }
        }

        /// <summary>
        /// Called only from inside the lock by the public traffic methods. It adds nothing when the
        /// user is null or empty.
        /// </summary>
        static void AddUserNetworkTraffic(
            uint orgId,
            string user,
            ulong receivedBytes,
            ulong sentBytes)
        {
            if (string.IsNullOrEmpty(user))
                return;

            UserPartialUsage usage =
                ServerPartialUsagePerUser.GetPartialUserUsage(orgId, user);

            usage.ReceivedBytes += receivedBytes;
            usage.SentBytes += sentBytes;
        }

        /// <summary>
        /// Ignored-traffic counterpart of AddUserNetworkTraffic, with the same skip for a missing
        /// user.
        /// </summary>
        static void AddUserIgnoredNetworkTraffic(
            uint orgId,
            string user,
            ulong receivedBytes,
            ulong sentBytes)
        {
            if (string.IsNullOrEmpty(user))
                return;

            UserPartialUsage usage =
                ServerPartialUsagePerUser.GetPartialUserUsage(orgId, user);

            usage.IgnoredReceivedBytes += receivedBytes;
            usage.IgnoredSentBytes += sentBytes;
        }

        /// <summary>
        /// Guards both helper stores, which have no locking of their own, so every access to them
        /// must go through this lock.
        /// </summary>
        static readonly object mLock = new object();
    }
}
