/*
 * Writes workspace data for a repository: user shares, Uvcs connections and their metadata, a Git
 * connection, Git LFS revision ids, and blob mappings to a target server and repository. Uvcs
 * connections are keyed by a Guid, and their writes take the current time from the caller as
 * utcNow.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Workspaces;

namespace Codice.CM.Data
{
    public interface IWorkspaceStore
    {
        void SaveWorkspaceShare(uint orgId, RepId repId, string name, SEID user);

        void DeleteWorkspaceShares(uint orgId, RepId repId);

        void DeleteWorkspaceShare(uint orgId, RepId repId, SEID user);

        /// <summary>
        /// One of two ways to save a connection: this one takes a metadata object, while the next
        /// takes target server, repository, id, type and loaded changeset as separate fields.
        /// </summary>
        void SaveUvcsConnectionWithMetadata(
            uint orgId,
            RepId repId,
            Guid id,
            string name,
            string path,
            UvcsConnectionMetadata metadata,
            DateTime utcNow);

        void SaveUvcsConnectionWithoutMetadata(
            uint orgId,
            RepId repId,
            Guid id,
            string name,
            string path,
            string targetServer,
            RepId targetRepId,
            int targetId,
            UvcsConnectionTargetType targetType,
            int loadedChangesetId,
            UvcsConnectionWorkspaceType workspaceType,
            DateTime utcNow);

        /// <summary>
        /// Location and target are updated separately, each by connection Guid.
        /// </summary>
        void UpdateUvcsConnectionLocation(uint orgId, RepId repId, Guid id, string name, string path, DateTime utcNow);

        void UpdateUvcsConnectionTarget(
            uint orgId, RepId repId, Guid id, int targetId, UvcsConnectionTargetType targetType, int loadedChangesetId, DateTime utcNow);

        void DeleteUvcsConnection(uint orgId, RepId repId, Guid id);

        /// <summary>
        /// Returns an int, the same type as the metadataId that TryGetUvcsConnectionMetadataId
        /// gives.
        /// </summary>
        int UpdateUvcsConnectionMetadata(
            uint orgId,
            RepId repId,
            Guid connectionId,
            UvcsConnectionMetadata metadata,
            DateTime utcNow);

        /// <summary>
        /// Stores URL, token, branch and loaded commit SHA with an access Guid; unlike the Uvcs
        /// saves, it takes no utcNow.
        /// </summary>
        void SaveGitConnection(
            uint orgId,
            RepId repId,
            string repositoryUrl,
            string token,
            string branch,
            string loadedCommitSha,
            Guid accessId);

        void SaveGitLfsRevisionIds(uint orgId, RepId repId, List<int> revIds);

        void RemoveGitLfsRevisionIds(uint orgId, RepId repId, HashSet<int> revIds);

        /// <summary>
        /// Saves mappings under one target server and target RepId per call, while deletion goes
        /// only by workspace revision ids.
        /// </summary>
        void SaveWorkspaceUvcsBlobMappings(
            uint orgId,
            RepId repId,
            string targetServer,
            RepId targetRepId,
            List<WorkspaceUvcsBlobMapping> mappings);

        void DeleteWorkspaceUvcsBlobMappings(uint orgId, RepId repId, List<int> workspaceRevIds);

        void ScheduleWorkspaceRetention(uint orgId, RepId repId);
    }
}
