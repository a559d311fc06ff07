/*
 * Reads workspace-share and connection records for an organization from storage files and turns
 * them into info objects. Fixed rows are read from a per-organization or per-repository file,
 * either by a find condition or by connection id. Their name, path and server strings are then
 * resolved by offset from separate names files. SEIDs are mapped to and from integer user ids
 * through the SEID cache. Reading connection metadata loads a set of per-connection tree files
 * while holding a per-connection lock, then copies fields from the connection row onto the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers.Names;
using DatalayerFs.Serializers.Workspaces;
using DatalayerFs.Serializers.Workspaces.GitConnection;
using DatalayerFs.Serializers.Workspaces.UvcsConnection;

namespace DatalayerFs
{
    internal class WorkspaceQuery : IWorkspaceQuery
    {
        internal WorkspaceQuery(
            StorageFiles storageFiles,
            SeidCache seidCache,
            UvcsConnectionLock uvcsConnectionLock,
            IActiveAlertTopic activeAlertTopic)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mUvcsConnectionLock = uvcsConnectionLock;
            mActiveAlertTopic = activeAlertTopic;
        }

        List<WorkspaceShareInfo> IWorkspaceQuery.GetWorkspaceSharesForUser(uint orgId, SEID user)
        {
            // If the user has no integer id in the repositories cache, they can own no share rows,
            // so an empty list is returned rather than null.
            if (!mSeidCache.TryRepositoriesGetSeidId(orgId, user, out int userId))
            {
                return new List<WorkspaceShareInfo>(0);
            }

            List<WorkspaceShareRow> workspaceSharesRows = WorkspaceShareReader.Read(
                new FindWorkspaceShareByUser(userId),
                mStorageFiles.GetWorkspaceSharesFile(orgId));

            // The capacity equals the row count because, in this method, every row becomes exactly
            // one info.
            var workspaceSharesInfo = new List<WorkspaceShareInfo>(workspaceSharesRows.Count);

            if (workspaceSharesRows.Count == 0)
            {
                return workspaceSharesInfo;
            }

            // Offsets are collected in row order. The loop below pairs names[i] with rows[i], so
            // it relies on ReadNamesList returning names in the same order as the offsets it is
            // given.
            var offsets = workspaceSharesRows.Select(wk => wk.NameOffset).ToList();
            List<string> names = NameReader.ReadNamesList(
                offsets,
                mStorageFiles.GetWorkspaceShareNamesFile(orgId));

            for (int i = 0; i < workspaceSharesRows.Count; ++i)
            {
                WorkspaceShareRow x = workspaceSharesRows[i];

                // The SEID comes from the caller rather than from the row, since every row was
                // matched on that user's id.
                var wkShareInfo = new WorkspaceShareInfo(
                    new RepId(x.RepId, x.RepDeprecatedModuleId),
                    names[i],
                    user);

                workspaceSharesInfo.Add(wkShareInfo);
            }

            return workspaceSharesInfo;
        }

        WorkspaceShareInfo IWorkspaceQuery.GetWorkspaceShareForUser(uint orgId, RepId repId, SEID user)
        {
            // Unlike the list variant, an unknown user or a missing share gives null here.
            if (!mSeidCache.TryRepositoriesGetSeidId(orgId, user, out int userId))
            {
                return null;
            }

            WorkspaceShareRow wkShareRow = WorkspaceShareReader.ReadFirst(
                new FindWorkspaceShareByUserAndRepId(userId, repId),
                mStorageFiles.GetWorkspaceSharesFile(orgId));

            // ReadFirst reports "no match" with an empty row tested by IsEmpty, not with null.
            if (WorkspaceShareRow.IsEmpty(ref wkShareRow))
            {
                return null;
            }

            var name = NameReader.ReadName(
                wkShareRow.NameOffset,
                mStorageFiles.GetWorkspaceShareNamesFile(orgId));

            // The caller's repId is reused because the find condition already matched it against
            // the row.
            return new WorkspaceShareInfo(repId, name, user);
        }

        /// <summary>
        /// Rows, names, paths and servers all come from files scoped to the repository, not only to
        /// the organization.
        /// </summary>
        List<UvcsConnectionInfo> IWorkspaceQuery.GetUvcsConnections(uint orgId, RepId repId)
        {
            List<UvcsConnectionRow> uvcsConnectionRows = UvcsConnectionReader.ReadAll(
                mStorageFiles.GetUvcsConnectionsFile(orgId, repId));

            // No rows means nothing to resolve, so the names, paths and servers files are never
            // requested.
            if (uvcsConnectionRows.Count == 0)
            {
                return new List<UvcsConnectionInfo>(0);
            }

            return BuildUvcsConnectioInfos(
                uvcsConnectionRows,
                mStorageFiles.GetUvcsConnectionNamesFile(orgId, repId),
                mStorageFiles.GetUvcsConnectionPathsFile(orgId, repId),
                mStorageFiles.GetUvcsConnectionServersFile(orgId, repId));
        }

        bool IWorkspaceQuery.UvcsConnectionExists(uint orgId, RepId repId, Guid id)
        {
            // A lookup by connection id that finds nothing yields an empty row, which IsEmpty
            // detects.
            UvcsConnectionRow uvcsConnectionRow = UvcsConnectionReader.Read(
                id,
                mStorageFiles.GetUvcsConnectionsFile(orgId, repId));

            return !UvcsConnectionRow.IsEmpty(ref uvcsConnectionRow);
        }

        /// <summary>
        /// Here the user comes from each row, so SEIDs are resolved through the direct (id to SEID)
        /// side of the repositories cache, the reverse of the per-user queries.
        /// </summary>
        List<WorkspaceShareInfo> IWorkspaceQuery.GetWorkspaceSharesForRepIds(uint orgId, HashSet<RepId> repIds)
        {
            List<WorkspaceShareRow> workspaceShareRows = WorkspaceShareReader.Read(
                new FindWorkspaceShareByRepIds(repIds),
                mStorageFiles.GetWorkspaceSharesFile(orgId));

            var workspaceShareInfos = new List<WorkspaceShareInfo>(workspaceShareRows.Count);

            if (workspaceShareRows.Count == 0)
            {
                return workspaceShareInfos;
            }

            // The names are read once for all rows, aligned by index with workspaceShareRows.
            List<string> names = NameReader.ReadNamesList(
                workspaceShareRows.Select(wk => wk.NameOffset).ToList(),
                mStorageFiles.GetWorkspaceShareNamesFile(orgId));

            ThreadSafeBidirectionalCache<int, SEID> repositoriesCache =
                mSeidCache.GetRepositoriesCache(orgId);

            for (int i = 0; i < workspaceShareRows.Count; ++i)
            {
                WorkspaceShareRow x = workspaceShareRows[i];

                // Rows whose user id is not in the cache are skipped, so the result can be shorter
                // than the row list. names is still indexed by i because it lines up with the
                // rows, not with the result.
                if (!repositoriesCache.TryGetDirect(x.UserId, out SEID seid))
                {
                    continue;
                }

                var workspaceShareInfo = new WorkspaceShareInfo(
                    new RepId(x.RepId, x.RepDeprecatedModuleId), names[i], seid);

                workspaceShareInfos.Add(workspaceShareInfo);
            }

            return workspaceShareInfos;
        }

        /// <summary>
        /// Returns true only for an existing row whose MetadataId is not -1, meaning the connection
        /// has metadata.
        /// </summary>
        bool IWorkspaceQuery.TryGetUvcsConnectionMetadataId(
            uint orgId, RepId repId, Guid id, out int metadataId)
        {
            UvcsConnectionRow row = UvcsConnectionReader.Read(
                id, mStorageFiles.GetUvcsConnectionsFile(orgId, repId));

            // metadataId is assigned before either check, so on a false return the caller still
            // receives the row's value (-1 in the first case).
            metadataId = row.MetadataId;

            if (metadataId == -1)
            {
                return false;
            }

            return !UvcsConnectionRow.IsEmpty(ref row);
        }

        GitConnectionInfo IWorkspaceQuery.GetGitConnection(uint orgId, RepId repId)
        {
            // Unlike the UVCS files, the Git connections file may be absent. A null file gives a
            // null result instead of a read attempt.
            LockedStorageFile gitConnectionsFile = mStorageFiles.TryGetGitConnectionsFile(orgId, repId);

            if (gitConnectionsFile == null)
            {
                return null;
            }

            return GitConnectionReader.Read(gitConnectionsFile);
        }

        UvcsConnectionMetadata IWorkspaceQuery.GetUvcsConnectionMetadata(
            uint orgId, RepId repId, Guid connectionId)
        {
            UvcsConnectionRow row = UvcsConnectionReader.Read(
                connectionId, mStorageFiles.GetUvcsConnectionsFile(orgId, repId));

            // A missing connection and a connection without metadata (MetadataId -1) both return
            // null, before any lock is taken.
            if (UvcsConnectionRow.IsEmpty(ref row))
            {
                return null;
            }

            if (row.MetadataId == -1)
            {
                return null;
            }

            // The lock is keyed by organization, repository and connection id. It is held while
            // all tree files and the server name are read, and released in finally even if a read
            // throws.
            ILock uvcsConnectionLock = mUvcsConnectionLock.Get(orgId, repId, connectionId);
            uvcsConnectionLock.Acquire();

            try
            {
                // Seven of the eight files come from WorkspaceMetadataSetFiles.Read with the
                // storage paths and alert topic. The tree names file instead comes from
                // mStorageFiles.
                UvcsConnectionMetadata metadata = ReadWorkspaceMetadata.Read(
                    WorkspaceMetadataSetFiles.Read.GetWorkspaceTreeFile(orgId, repId, connectionId, mStorageFiles.Paths, mActiveAlertTopic),
                    WorkspaceMetadataSetFiles.Read.GetWorkspaceChangedTreeFile(orgId, repId, connectionId, mStorageFiles.Paths, mActiveAlertTopic),
                    WorkspaceMetadataSetFiles.Read.GetWorkspaceTreeRevsFile(orgId, repId, connectionId, mStorageFiles.Paths, mActiveAlertTopic),
                    WorkspaceMetadataSetFiles.Read.GetFullyCheckedDirectoriesFile(orgId, repId, connectionId, mStorageFiles.Paths, mActiveAlertTopic),
                    WorkspaceMetadataSetFiles.Read.GetMountPointIdsFile(orgId, repId, connectionId, mStorageFiles.Paths, mActiveAlertTopic),
                    mStorageFiles.GetUvcsConnectionsWorkspaceTreeNamesFile(orgId, repId, connectionId),
                    WorkspaceMetadataSetFiles.Read.GetWorkspaceTreeSeidsFile(orgId, repId, connectionId, mStorageFiles.Paths, mActiveAlertTopic),
                    WorkspaceMetadataSetFiles.Read.GetWorkspaceTreeXlinksFile(orgId, repId, connectionId, mStorageFiles.Paths, mActiveAlertTopic));
                // These fields are not taken from the tree files. The connection row overrides
                // them, and the stored integers are cast straight to the enum types.
                metadata.Id = row.MetadataId;
                metadata.TargetType = (UvcsConnectionTargetType)row.TargetType;
                metadata.TargetId = row.TargetId;
                metadata.WorkspaceType = (UvcsConnectionWorkspaceType)row.WorkspaceType;
                metadata.LoadedChangesetId = row.LoadedChangesetId;
                metadata.RepositoryId = new RepId(row.TargetRepId, row.TargetRepModuleId);
                metadata.Server = NameReader.ReadName(
                    row.TargetServerOffset,
                    mStorageFiles.GetUvcsConnectionServersFile(orgId, repId));

                return metadata;
            }
            finally
            {
                uvcsConnectionLock.Release();
            }
        }

        /// <summary>
        /// Resolves each row's name, path and server through three offset-keyed dictionaries, so
        /// rows that share an offset reuse one read string.
        /// </summary>
        static List<UvcsConnectionInfo> BuildUvcsConnectioInfos(
            List<UvcsConnectionRow> uvcsConnectionRows,
            LockedStorageFile uvcsConnectionNamesFile,
            LockedStorageFile uvcsConnectionPathsFile,
            LockedStorageFile uvcsConnectionServersFile)
        {
            Dictionary<long, string> nameByOffset = NameReader.ReadNamesDictionary(
                uvcsConnectionRows.Select(row => row.NameOffset),
                uvcsConnectionNamesFile);

            Dictionary<long, string> pathByOffset = NameReader.ReadNamesDictionary(
                uvcsConnectionRows.Select(row => row.PathOffset),
                uvcsConnectionPathsFile);

            // Server offsets are deduplicated first, since many connections can point at the same
            // server. For example, offsets 8, 8 and 24 become the set {8, 24}, and both rows at 8
            // get the same string.
            Dictionary<long, string> serverByOffset = NameReader.ReadNamesDictionary(
                uvcsConnectionRows.Select(row => row.TargetServerOffset).ToHashSet(),
                uvcsConnectionServersFile);

            var uvcsConnectionInfos = new List<UvcsConnectionInfo>(uvcsConnectionRows.Count);

            for (int i = 0; i < uvcsConnectionRows.Count; ++i)
            {
                UvcsConnectionRow uvcsConnectionRow = uvcsConnectionRows[i];

                // A row is dropped if any of its three offsets did not resolve, so the result can
                // be shorter than the input rows.
                if (!nameByOffset.TryGetValue(uvcsConnectionRow.NameOffset, out string name)
                    || !pathByOffset.TryGetValue(uvcsConnectionRow.PathOffset, out string path)
                    || !serverByOffset.TryGetValue(uvcsConnectionRow.TargetServerOffset, out string server))
                {
                    continue;
                }

                // The id is derived from the row by UvcsConnectionRow.GetId. LastWriteUtcTimeStamp
                // is read as DateTime ticks and tagged as UTC.
                var uvcsConnectionInfo = new UvcsConnectionInfo(
                    UvcsConnectionRow.GetId(ref uvcsConnectionRow),
                    name,
                    path,
                    server,
                    new RepId(uvcsConnectionRow.TargetRepId, uvcsConnectionRow.TargetRepModuleId),
                    uvcsConnectionRow.TargetId,
                    (UvcsConnectionTargetType)uvcsConnectionRow.TargetType,
                    uvcsConnectionRow.LoadedChangesetId,
                    (UvcsConnectionWorkspaceType)uvcsConnectionRow.WorkspaceType,
                    uvcsConnectionRow.MetadataId,
                    new DateTime(uvcsConnectionRow.LastWriteUtcTimeStamp, DateTimeKind.Utc));

                uvcsConnectionInfos.Add(uvcsConnectionInfo);
            }

            return uvcsConnectionInfos;
        }

        /// <summary>
        /// Injected at construction and never reassigned. They are the only state the class holds,
        /// and every query reads through them.
        /// </summary>
        private readonly StorageFiles mStorageFiles;
        private readonly SeidCache mSeidCache;
        private readonly UvcsConnectionLock mUvcsConnectionLock;
        private readonly IActiveAlertTopic mActiveAlertTopic;
    }
}
