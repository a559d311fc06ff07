using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Usage
{
    /// <summary>
    /// Usage of one repository within one project. Status and RepositoryType hold the byte values
    /// of RepositoryUsageStatus and RepositoryType.
    /// </summary>
    public struct RepositoryUsage
    {
        public RepId RepId;
        public byte RepositoryType;
        public byte Status;

        public ulong DatabaseSize;
        public ulong DataSize;

        public uint ObjectsCount;
        public uint RevisionsCount;
        public uint BranchesCount;
        public uint ChangesetsCount;
        public uint FilesOver100MBCount;

        public ulong ReceivedBytes;
        public ulong SentBytes;
        public ulong IgnoredReceivedBytes;
        public ulong IgnoredSentBytes;

        public uint CheckinsCount;
        public uint PullsCount;
        public uint PushesCount;
        public uint DiffsCount;
        public uint MergesCount;
        public uint BranchExplorersCount;
        public uint DeletedChangesetsCount;

        public ulong StorageBytes
        {
            get { return DatabaseSize + DataSize; }
        }

        /// <summary>
        /// Project repositories only group other repositories and hold no data of their own, so
        /// they are left out of the totals.
        /// </summary>
        public bool HasToTrackUsage
        {
            get
            {
                return RepositoryType != (byte)Codice.CM.Common.RepositoryType.Project
                    && RepositoryType != (byte)Codice.CM.Common.RepositoryType.Unknown;
            }
        }

        public Guid GetProjectId()
        {
            return mProjectId;
        }

        public void SetProjectId(Guid projectId)
        {
            mProjectId = projectId;
        }

        internal RepositoryUsageStatusKey GetStatusKey()
        {
            return new RepositoryUsageStatusKey(RepId, mProjectId, Status);
        }

        /// <summary>
        /// When two entries share repository, project and status, the first one is kept.
        /// </summary>
        internal static Dictionary<RepositoryUsageStatusKey, RepositoryUsage> GetRepositoryUsageByKeyAndStatus(
            List<RepositoryUsage> repositoryUsages)
        {
            Dictionary<RepositoryUsageStatusKey, RepositoryUsage> result =
                new Dictionary<RepositoryUsageStatusKey, RepositoryUsage>();

            foreach (RepositoryUsage repositoryUsage in repositoryUsages)
                result.TryAdd(repositoryUsage.GetStatusKey(), repositoryUsage);

            return result;
        }

        Guid mProjectId;
    }
}
