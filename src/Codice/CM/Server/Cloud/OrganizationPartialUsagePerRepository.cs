/*
 * Plain data holders for one organization's usage counters and traffic bytes. Each holds
 * organization-level byte totals not tied to any repository, plus a list of per-repository
 * entries. The monitor reads lists of these from ServerPartialUsage and passes each organization's
 * entry to UsagePerRepositoryFile.UpdateOrganizationUsage.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Cloud
{
    public class OrganizationPartialUsagePerRepository
    {
        /// <summary>
        /// Returns 0 both when the list is null and when it is empty, so callers need no null
        /// check.
        /// </summary>
        public int RepositoryUsagesCount
        {
            get
            {
                if (RepositoryUsages != null)
                    return RepositoryUsages.Count;

                return 0;
            }
        }

        /// <summary>
        /// False for a null list and for an empty one.
        /// </summary>
        public bool HasRepositoryUsages()
        {
            return RepositoryUsages != null && RepositoryUsages.Count > 0;
        }

        public uint OrgId;

        public ulong NoRepositoryRelatedSentBytes;
        public ulong NoRepositoryRelatedReceivedBytes;
        public ulong NoRepositoryRelatedIgnoredSentBytes;
        public ulong NoRepositoryRelatedIgnoredReceivedBytes;

        /// <summary>
        /// May be null. The two members above treat null the same as an empty list.
        /// </summary>
        public List<RepositoryPartialUsage> RepositoryUsages;
    }

    /// <summary>
    /// Usage of one repository. The operation counters are unsigned, while the object counts below
    /// are signed ints.
    /// </summary>
    public class RepositoryPartialUsage
    {
        public RepId RepId;
        public RepositoryType? RepoType;
        public bool WasDeleted;

        public System.Guid? ProjectId;

        public ulong DataSize;
        public ulong DeletedDataSize;

        public uint CheckinsCount;
        public uint PushesCount;
        public uint PullsCount;
        public uint DiffsCount;
        public uint MergesCount;
        public uint BranchExplorersCount;
        public uint DeletedChangesetsCount;

        public int BranchesCount;
        public int ChangesetsCount;
        public int RevisionsCount;
        public int FilesOver100MBCount;

        public ulong SentBytes;
        public ulong ReceivedBytes;
        public ulong IgnoredSentBytes;
        public ulong IgnoredReceivedBytes;
    }
}
