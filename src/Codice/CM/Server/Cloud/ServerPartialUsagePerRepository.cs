/*
 * Holds two in-memory maps keyed by organization id: usage records per repository, and byte totals
 * for traffic tied to no repository. The getters create entries on first access. GetPartialUsage
 * merges both maps into one report per organization. ClearCurrentUsage replaces both maps to begin
 * a new period. Nothing here locks, and the callers in ServerPartialUsage hold a shared lock
 * around every call.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Cloud
{
    static class ServerPartialUsagePerRepository
    {
        /// <summary>
        /// Removing a key that is not present just returns false, so an organization with no
        /// entries is handled without error.
        /// </summary>
        internal static void ClearOrganization(uint orgId)
        {
            mOrganizationTransferred.Remove(orgId);
            mCurrentRepositoryUsages.Remove(orgId);
        }

        /// <summary>
        /// The first pass covers organizations with transferred bytes and attaches their
        /// repositories if any exist. The second pass adds organizations that have only repository
        /// records. Example: org 1 with traffic only, org 3 with both and org 2 with repositories
        /// only give three entries: 1 without RepositoryUsages set, 3 with repositories, then 2.
        /// </summary>
        internal static List<OrganizationPartialUsagePerRepository> GetPartialUsage()
        {
            List<OrganizationPartialUsagePerRepository> result =
                new List<OrganizationPartialUsagePerRepository>();

            foreach (KeyValuePair<uint, TransferredBytes> item in mOrganizationTransferred)
            {
                OrganizationPartialUsagePerRepository orgUsage =
                    new OrganizationPartialUsagePerRepository();

                orgUsage.OrgId = item.Key;

                orgUsage.NoRepositoryRelatedReceivedBytes = item.Value.ReceivedBytes;
                orgUsage.NoRepositoryRelatedSentBytes = item.Value.SentBytes;

                orgUsage.NoRepositoryRelatedIgnoredReceivedBytes = item.Value.IgnoredReceivedBytes;
                orgUsage.NoRepositoryRelatedIgnoredSentBytes = item.Value.IgnoredSentBytes;

                Dictionary<RepId, RepositoryPartialUsage> reps;
                if (mCurrentRepositoryUsages.TryGetValue(orgUsage.OrgId, out reps))
                    orgUsage.RepositoryUsages = new List<RepositoryPartialUsage>(reps.Values);

                result.Add(orgUsage);
            }

            foreach (KeyValuePair<uint, Dictionary<RepId, RepositoryPartialUsage>> item in
                mCurrentRepositoryUsages)
            {
                // Skips organizations already emitted by the first pass, so each organization
                // appears exactly once.
                if (mOrganizationTransferred.ContainsKey(item.Key))
                    continue;

                OrganizationPartialUsagePerRepository orgUsage =
                    new OrganizationPartialUsagePerRepository();

                orgUsage.OrgId = item.Key;
                orgUsage.RepositoryUsages = new List<RepositoryPartialUsage>(item.Value.Values);

                result.Add(orgUsage);
            }

            // Callers get null, not an empty list, when no organization has data.
            if (result.Count == 0)
                return null;

            return result;
        }

        /// <summary>
        /// Creates the organization map and the repository record on first use. A new record has
        /// only RepId and WasDeleted set, and RegisterRepository fills in the type and project
        /// later.
        /// </summary>
        internal static RepositoryPartialUsage GetPartialRepositoryUsage(
            uint orgId,
            RepId repId)
        {
            Dictionary<RepId, RepositoryPartialUsage> currentUsages;
            if (!mCurrentRepositoryUsages.TryGetValue(orgId, out currentUsages))
            {
                currentUsages = new Dictionary<RepId, RepositoryPartialUsage>();
                mCurrentRepositoryUsages[orgId] = currentUsages;
            }

            RepositoryPartialUsage repUsage;
            if (currentUsages.TryGetValue(repId, out repUsage))
                return repUsage;

            repUsage = new RepositoryPartialUsage
            {
                RepId = repId,
                WasDeleted = false
            };

            currentUsages[repId] = repUsage;

            return repUsage;
        }

        internal static Dictionary<RepId, RepositoryPartialUsage>
        GetPartialRepositoryUsages(uint orgId)
        {
            Dictionary<RepId, RepositoryPartialUsage> currentUsages;

            if (!mCurrentRepositoryUsages.TryGetValue(orgId, out currentUsages))
                return new Dictionary<RepId, RepositoryPartialUsage>();

            // Copying the dictionary lets callers iterate it while new repositories are added to
            // the store.
            return new Dictionary<RepId, RepositoryPartialUsage>(currentUsages);
        }

        internal static bool HasPartialRepositoryUsage(
            uint orgId,
            RepId repId)
        {
            Dictionary<RepId, RepositoryPartialUsage> currentUsages;

            if (!mCurrentRepositoryUsages.TryGetValue(orgId, out currentUsages))
                return false;

            return currentUsages.ContainsKey(repId);
        }

        /// <summary>
        /// Add cannot fail with a duplicate key here, because TryGetValue has just shown the key is
        /// absent.
        /// </summary>
        internal static TransferredBytes GetOrganizationTransferredBytes(uint orgId)
        {
            TransferredBytes result;
            if (!mOrganizationTransferred.TryGetValue(orgId, out result))
            {
                result = new TransferredBytes();
                mOrganizationTransferred.Add(orgId, result);
            }

            return result;
        }

        /// <summary>
        /// New dictionaries replace the old ones, so any lists or copies already handed out are
        /// left untouched.
        /// </summary>
        internal static void ClearCurrentUsage()
        {
            mCurrentRepositoryUsages =
                new Dictionary<uint, Dictionary<RepId, RepositoryPartialUsage>>();

            mOrganizationTransferred =
                new Dictionary<uint, TransferredBytes>();
        }

        static Dictionary<uint, Dictionary<RepId, RepositoryPartialUsage>>
            mCurrentRepositoryUsages =
            new Dictionary<uint, Dictionary<RepId, RepositoryPartialUsage>>();

        static Dictionary<uint, TransferredBytes> mOrganizationTransferred =
            new Dictionary<uint, TransferredBytes>();

        /// <summary>
        /// Organization-level traffic not tied to a repository, with ignored bytes kept separate
        /// from counted bytes.
        /// </summary>
        internal class TransferredBytes
        {
            public ulong SentBytes;
            public ulong ReceivedBytes;

            public ulong IgnoredSentBytes;
            public ulong IgnoredReceivedBytes;
        }
    }
}
