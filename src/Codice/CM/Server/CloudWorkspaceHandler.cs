/*
 * Implements the server side of cloud workspaces and workbenches: creating, listing, sharing and
 * deleting workspace repositories, linking them to a Git repository or to a target on another
 * server (a UVCS connection), and publishing and pulling changes through those links. Workspace
 * creation, deletion and share changes take one per-organization lock, so a share name check and
 * the save that follows it cannot interleave with another such operation in the same organization.
 * Each pull reads the stored sync point, pulls, merges the pulled changeset when it has changes
 * (deleting that changeset again if the merge fails), and only then records the new sync point.
 * The Git LFS HTTP client, LFS client and upload throttle are built in InitService, handed to
 * every Git publish, and disposed in ShutdownService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.CloudWorkspace;
using Codice.CM.Server.CloudWorkspace.Git;
using Codice.CM.Server.Diff;
using Codice.CM.Server.Git;
using Codice.CM.Server.Git.Lfs;
using Codice.CM.Server.Net;
using Codice.CM.Triggers;
using Codice.LogWrapper;
using Codice.Utils.Buffers;
using Codice.Utils;

using GitCredentials = Codice.CM.Server.Git.GitCredentials;

namespace Codice.CM.Server
{
    /// <summary>
    /// Its own state is the per-organization lock and the LFS objects built in InitService.
    /// Everything else is read and written through the workspace, repository and data store and
    /// query factories.
    /// </summary>
    internal class CloudWorkspaceHandler : IServerCloudWorkspaceHandler, IChain, ICmService
    {
        void IChain.Chain(
            object dst,
            string interfaceName)
        {
        }

        /// <summary>
        /// When neither workspaces nor workbenches are enabled, this returns before building
        /// anything, so all three LFS fields stay null. ShutdownService's null-conditional calls
        /// cope with that.
        /// </summary>
        void ICmService.InitService()
        {
            if (!ServerConf.Get().AreWorkspacesEnabled() &&
                !ServerConf.Get().AreWorkbenchesEnabled())
                return;

            // The HTTP client is built first because the LFS client below is constructed on top of
            // it. It is limited to the configured internal networks and to a maximum batch
            // response size.
            mLfsHttpClient = BuildGitLfsHttpClient.Build(
                AllowedInternalNetworks.Parse(ServerConf.Get().GetWorkbenchAllowedInternalGitNetworks()),
                ServerConf.Get().GetGitWorkspaceLfsMaxBatchResponseSizeInBytes());

            mGitLfsClient = new GitLfsClient(
                mLfsHttpClient,
                ServerConf.Get().GetGitWorkspaceLfsRequestTimeout(),
                ServerConf.Get().GetGitWorkspaceLfsUploadSegmentTimeout(),
                ServerConf.Get().GetGitWorkspaceLfsDownloadSegmentTimeout());

            // This single instance is passed to every PublishGitChanges call, so the configured
            // upload throttle applies across all publishes on this handler rather than per call.
            mLfsUploadThrottle = new Throttle(ServerConf.Get().GetGitWorkspaceLfsUploadThrottle());
        }

        void ICmService.ShutdownService()
        {
            // Null-conditional because InitService leaves these fields null when workspaces and
            // workbenches are disabled.
            mLfsUploadThrottle?.Dispose();
            mLfsHttpClient?.Dispose();
        }

        /// <summary>
        /// Rejects a name the user already sees among their shares, creates the workspace
        /// repository, and records the creator's own share under that name, all under the
        /// organization lock. The comparison is String.Equals, so it is exact and case-sensitive.
        /// Example: if the user holds share 'docs', creating 'docs' throws
        /// WORKSPACE_NAME_ALREADY_IN_USE, while 'Docs' passes.
        /// </summary>
        RepId IServerCloudWorkspaceHandler.CreateWorkspace(
            uint orgId,
            string name,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Grab the org-wide create lock to be able to look for conflicting share
            mCreateWorkspaceLock.Acquire(orgId);

            RepId repId;
            try
            {
                // The name check and the SaveWorkspaceShare call below must stay inside the same
                // lock. Otherwise two concurrent creates with the same name could both pass the
                // check.
                List<WorkspaceShareInfo> allWorkspaceShares =
                    WorkspaceQueryFactory.Get().GetWorkspaceSharesForUser(orgId, user);

                if (allWorkspaceShares.Any(d => d.Name.Equals(name)))
                    throw new CmException("WORKSPACE_NAME_ALREADY_IN_USE", name);

                repId = RepositoryHandler.CreateWorkspaceRepository(
                    orgId, name, author, user, clientMachine);

                WorkspaceStoreFactory.Get().SaveWorkspaceShare(
                    orgId, repId, name, user);
            }
            finally
            {
                // Release org-wide lock
                mCreateWorkspaceLock.Release(orgId);
            }

            // Permissions are set up after the lock is released, so this step does not hold up
            // other creates in the organization.
            SetupWorkspacePermissions.Setup(orgId, repId, trId, user);

            return repId;
        }

        /// <summary>
        /// Takes the same organization lock as CreateWorkspace and the share helpers, so share rows
        /// are not removed while another operation in the organization is checking names.
        /// </summary>
        void IServerCloudWorkspaceHandler.DeleteWorkspace(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine)
        {
            mCreateWorkspaceLock.Acquire(orgId);

            try
            {
                // Trigger cleanup runs before the repository is deleted. It reads the repository's
                // GUID and name, and it does nothing when no repository info is found.
                CleanUpDeletedWorkspaceTriggers(orgId, repId);
                RepositoryHandler.TryDeleteWorkspaceRepository(orgId, repId, user, clientMachine);
                WorkspaceStoreFactory.Get().DeleteWorkspaceShares(orgId, repId);
            }
            finally
            {
                mCreateWorkspaceLock.Release(orgId);
            }
        }

        /// <summary>
        /// Returns every matching workspace together with its shares. One batched share query
        /// covers all listed repositories instead of one query per repository.
        /// </summary>
        CloudWorkspaceList IServerCloudWorkspaceHandler.ListWorkspaces(
            uint orgId,
            ListCloudWorkspacesOptions options,
            int offset,
            int count,
            SEID user,
            string clientMachine)
        {
            List<RepositoryInfo> workspaceRepositories =
                GetWorkspaceRepositories(orgId, options, user);

            var result = new CloudWorkspaceList();
            result.Workspaces = new List<CloudWorkspaceInfo>(workspaceRepositories.Count);
            // Total is the full number of matching workspaces, not the size of a page: offset and
            // count are applied by SecuredCloudWorkspaceHandler, after its visibility filter.
            result.Total = workspaceRepositories.Count;

            // With no repositories, the share query is not issued with an empty id set.
            if (workspaceRepositories.Count == 0)
                return result;

            Dictionary<RepId, List<WorkspaceShareInfo>> workspaceShares =
                WorkspaceQueryFactory.Get()
                    .GetWorkspaceSharesForRepIds(
                        orgId,
                        workspaceRepositories.Select(rep => rep.Id).ToHashSet())
                    .GroupBy(share => share.RepositoryId)
                    .ToDictionary(g => g.Key, g => g.ToList());

            foreach (RepositoryInfo wkRepo in workspaceRepositories)
            {
                var cloudWorkspaceInfo = new CloudWorkspaceInfo();
                cloudWorkspaceInfo.WorkspaceRepository = wkRepo;
                // TryGetValue writes null into Shares when the key is missing. The fallback keeps
                // Shares non-null for a workspace that has no shares.
                if (!workspaceShares.TryGetValue(wkRepo.Id, out cloudWorkspaceInfo.Shares))
                    cloudWorkspaceInfo.Shares = new List<WorkspaceShareInfo>(0);
                result.Workspaces.Add(cloudWorkspaceInfo);
            }

            return result;
        }

        void IServerCloudWorkspaceHandler.ShareWorkspace(
            uint orgId,
            RepId repId,
            string name,
            List<SEID> users,
            List<long> sharedItemIds,
            Guid trId,
            SEID callingUser,
            string clientMachine)
        {
            // An empty user list stores nothing and leaves the ACL cache alone.
            if (users.Count == 0)
                return;

            // Do not allow sharing with groups for now
            if (users.Any(u => u.IsGroup))
                throw new NotSupportedException("Sharing a workspace with a group is not supported yet.");

            // A missing repository is an error here; DeleteWorkspaceShare treats the same case as
            // a silent no-op.
            RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId);

            if (repInfo == null)
                throw new CmException("REP_NOT_FOUND", repId);

            // Share rows are written before access is granted. If TryGrantAccess returns false,
            // the rows stay and only the ACL cache refresh below is skipped.
            TryAddWorkspaceShares(
                orgId, repId, name, users, repInfo.Name, repInfo.Owner, mCreateWorkspaceLock);

            if (!SetupSharedAccess.TryGrantAccess(orgId, repId, users, sharedItemIds, callingUser))
                return;

            // After a successful grant, the cached ACLs for this repository are cleared and its
            // security-modified timestamp is advanced, so the changed permissions are not served
            // from the cache.
            SecurityManager.AclStore.Clear(orgId, new SOTRepository(repId));
            SecurityManager.LastTreesSecurityModifiedTime.UpdateForRepository(
                orgId, repId, SystemDateTime.GetFullTimestamp(), repInfo.Type);
        }

        void IServerCloudWorkspaceHandler.DeleteWorkspaceShare(
            uint orgId,
            RepId repId,
            List<SEID> users,
            List<long> sharedItemIds,
            Guid trId,
            SEID callingUser,
            string clientMachine)
        {
            if (users.Count == 0)
                return;

            RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId);

            // Unlike ShareWorkspace, a missing repository returns quietly.
            if (repInfo == null) return;

            List<SEID> revokedUsers;
            // Access is revoked first. Only the users that TryRevokeAccess reports in revokedUsers
            // lose their share rows; the other requested users keep theirs.
            bool revoked = SetupSharedAccess.TryRevokeAccess(
                orgId, repId, users, sharedItemIds, callingUser, out revokedUsers);

            // This runs even when revoked is false, using whatever revokedUsers holds. An empty
            // list returns without taking the lock.
            TryRemoveWorkspaceShares(orgId, repId, revokedUsers, mCreateWorkspaceLock);

            // The ACL cache is cleared and the security timestamp advanced only after an actual
            // revocation, mirroring ShareWorkspace.
            if (!revoked)
                return;

            SecurityManager.AclStore.Clear(orgId, new SOTRepository(repId));
            SecurityManager.LastTreesSecurityModifiedTime.UpdateForRepository(
                orgId, repId, SystemDateTime.GetFullTimestamp(), repInfo.Type);
        }

        List<WorkspaceShareInfo> IServerCloudWorkspaceHandler.GetWorkspaceSharesForCallingUser(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            return WorkspaceQueryFactory.Get().GetWorkspaceSharesForUser(orgId, user);
        }

        WorkspaceShareInfo IServerCloudWorkspaceHandler.GetWorkspaceShareForCallingUser(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine)
        {
            return WorkspaceQueryFactory.Get().GetWorkspaceShareForUser(orgId, repId, user);
        }

        /// <summary>
        /// Resolves the target's content, aligns this repository's hashing algorithm with the
        /// target's, populates the workspace from the target tree, and stores the connection. The
        /// connection id is generated up front and is the value returned.
        /// </summary>
        Guid IServerCloudWorkspaceHandler.CreateUvcsConnection(
            uint orgId,
            RepId repId,
            string name,
            string path,
            string targetServer,
            RepId targetRepId,
            int targetId,
            UvcsConnectionTargetType targetType,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            var id = Guid.NewGuid();
            var content = ResolveTarget.Resolve(
                targetServer, targetRepId, targetType, targetId);
            // The hashing algorithm is set before Populate writes any content into the repository.
            SetRepositoryHashingAlgorithm.Set(orgId, repId, content.HashAlgorithm);

            bool isWorkbench = RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId)
                == RepositoryType.Workbench;

            // Workbenches drop the paths in SyncExcludedItems.Paths before populating. Other
            // repository types receive the full resolved tree.
            TreeNode tree = isWorkbench ?
                ExcludePathsFromTree.Exclude(content.Tree, SyncExcludedItems.Paths) : content.Tree;

            PopulateCloudWorkspace.Populate(
                orgId,
                repId,
                targetServer,
                targetRepId,
                tree,
                author,
                trId,
                user,
                clientMachine,
                ServiceGarage.Get().FindService<IServerItemHandler>(
                    "ItemHandler"));

            // A workbench stores only the connection fields and the loaded changeset, with no
            // metadata, and returns here.
            if (isWorkbench)
            {
                WorkspaceStoreFactory.Get()
                    .SaveUvcsConnectionWithoutMetadata(
                        orgId,
                        repId,
                        id,
                        name,
                        path,
                        targetServer,
                        targetRepId,
                        targetId,
                        targetType,
                        content.ChangesetId,
                        UvcsConnectionWorkspaceType.PartialFullUpdate,
                        SystemDateTime.GetDateTime());

                return id;
            }

            // Other workspaces also persist metadata that carries the full resolved tree and the
            // loaded changeset. UpdateUvcsConnectionMetadata later compares against this
            // metadata's stored id.
            var metadata = new UvcsConnectionMetadata
            {
                Server = targetServer,
                RepositoryId = targetRepId,
                TargetId = targetId,
                TargetType = targetType,
                WorkspaceType = UvcsConnectionWorkspaceType.PartialFullUpdate,
                LoadedChangesetId = content.ChangesetId,
                WorkspaceTree = content.Tree
            };

            WorkspaceStoreFactory.Get()
                .SaveUvcsConnectionWithMetadata(orgId, repId, id, name, path, metadata, SystemDateTime.GetDateTime());

            return id;
        }

        void IServerCloudWorkspaceHandler.DeleteUvcsConnection(
            uint orgId,
            RepId repId,
            Guid id,
            SEID user,
            string clientMachine)
        {
            WorkspaceStoreFactory.Get().DeleteUvcsConnection(orgId, repId, id);
        }

        void IServerCloudWorkspaceHandler.UpdateUvcsConnectionLocation(
            uint orgId,
            RepId repId,
            Guid id,
            string name,
            string path,
            SEID user,
            string clientMachine)
        {
            // Existence is checked first, so an unknown id raises
            // WORKSPACE_UVCS_CONNECTION_DOESNT_EXIST before any store call is made.
            if (!WorkspaceQueryFactory.Get().UvcsConnectionExists(orgId, repId, id))
                throw new CmException("WORKSPACE_UVCS_CONNECTION_DOESNT_EXIST", id);

            WorkspaceStoreFactory.Get()
                .UpdateUvcsConnectionLocation(orgId, repId, id, name, path, SystemDateTime.GetDateTime());
        }

        List<UvcsConnectionInfo> IServerCloudWorkspaceHandler.GetUvcsConnections(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine)
        {
            return WorkspaceQueryFactory.Get().GetUvcsConnections(orgId, repId);
        }

        UvcsConnectionMetadata IServerCloudWorkspaceHandler.GetUvcsConnectionMetadata(
            uint orgId,
            RepId repId,
            Guid connectionId,
            SEID user,
            string clientMachine)
        {
            return WorkspaceQueryFactory.Get()
                .GetUvcsConnectionMetadata(orgId, repId, connectionId);
        }

        /// <summary>
        /// Optimistic update: it succeeds only when the caller's metadata.Id still matches the
        /// stored metadata id, and the check and the write run under the workspace lock.
        /// </summary>
        int IServerCloudWorkspaceHandler.UpdateUvcsConnectionMetadata(
            uint orgId,
            RepId repId,
            Guid connectionId,
            UvcsConnectionMetadata metadata,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The implicit and no-transaction ids are shared constants, so they are replaced with
            // a fresh Guid. That gives this lock its own owner id, and the same value is used to
            // release it.
            trId = GetTransactionIdForWorkspaceLock(trId);
            // In finally, only a lock that was actually taken gets released. When Lock returns
            // false, the update still runs.
            bool locked = LockCloudWorkspace.Lock(orgId, repId, trId);
            try
            {
                int metadataId;
                if (!WorkspaceQueryFactory.Get().TryGetUvcsConnectionMetadataId(
                        orgId, repId, connectionId, out metadataId))
                    throw new CmException("WORKSPACE_UVCS_CONNECTION_DOESNT_EXIST", connectionId);

                // metadata.Id is the id the caller read earlier, and a mismatch means the stored
                // metadata has changed since then. Example: the caller read id 7 and the store now
                // holds 8, so it throws OUT_OF_DATE with connectionId, 7 and 8.
                if (metadataId != metadata.Id)
                    throw new CmException("WORKSPACE_UVCS_CONNECTION_METADATA_OUT_OF_DATE",
                        connectionId, metadata.Id, metadataId);

                return WorkspaceStoreFactory.Get().UpdateUvcsConnectionMetadata(
                    orgId, repId, connectionId, metadata, SystemDateTime.GetDateTime());
            }
            finally
            {
                if (locked)
                    LockCloudWorkspace.ReleaseLocks(trId);
            }
        }

        void IServerCloudWorkspaceHandler.CreateGitConnection(
            uint orgId,
            RepId repId,
            string gitServerUrl,
            string gitBranchName,
            string gitToken,
            string gitTokenUser,
            Guid gitAccessId,
            SEID author,
            SEID user,
            string clientMachine)
        {
            // The host is checked before anything is built or written, so a blocked host leaves
            // the repository's hashing algorithm untouched.
            CheckAllowedGitHost.ThrowIfBlocked(gitServerUrl);

            // A null or empty token means no credentials, and gitTokenUser is then ignored.
            GitCredentials? credentials = !String.IsNullOrEmpty(gitToken)
                ? new GitCredentials(gitTokenUser, gitToken) : null;

            // Git object ids are SHA-1 hashes, so the repository is switched to GitSha1Oid before
            // PopulateAsync imports any content.
            SetRepositoryHashingAlgorithm.Set(
                orgId, repId, HashAlgorithmType.GitSha1Oid);

            // The async populate is waited on synchronously; GetAwaiter().GetResult() rethrows the
            // original exception rather than an AggregateException. The returned sha is stored as
            // the connection's loaded commit.
            string sha = PopulateGitWorkspace.PopulateAsync(
                orgId,
                repId,
                gitServerUrl,
                gitBranchName,
                credentials,
                ServerConf.Get().GetGitTmpPath(),
                author,
                user,
                clientMachine,
                ServerConf.Get().GetWorkbenchAllowedGitProtocols(),
                FlexibleBufferPool.Shared).GetAwaiter().GetResult();

            // The token is persisted only when no access id is given. With Guid.Empty, gitToken is
            // stored; with any other gitAccessId, null is stored next to that id.
            WorkspaceStoreFactory.Get().SaveGitConnection(
                orgId,
                repId,
                gitServerUrl,
                gitAccessId.Equals(Guid.Empty) ? gitToken : null,
                gitBranchName,
                sha,
                gitAccessId);
        }

        PublishResult IServerCloudWorkspaceHandler.PublishGitChanges(
            uint orgId,
            RepId repId,
            string gitToken,
            string gitTokenUser,
            string comment,
            bool bPublishOnSubbranch,
            string subbranchName,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            // Credentials are built per call from the caller's token and are not saved.
            GitCredentials? credentials = !String.IsNullOrEmpty(gitToken)
                ? new GitCredentials(gitTokenUser, gitToken) : null;

            GitConnectionInfo gitConnection = WorkspaceQueryFactory.Get().GetGitConnection(orgId, repId);

            if (gitConnection == null)
                throw new CmException("GIT_CONNECTION_DOESNT_EXIST");

            // The caller supplies no URL here, so the host check runs against the stored
            // repository URL.
            CheckAllowedGitHost.ThrowIfBlocked(gitConnection.RepositoryUrl);

            // The LFS client and upload throttle from InitService are shared with every other Git
            // publish.
            PublishResult gitPublishResult = PushGitWorkspaceChanges.Push(
                orgId,
                repId,
                gitConnection,
                credentials,
                comment,
                bPublishOnSubbranch,
                subbranchName,
                ServerConf.Get().GetGitTmpPath(),
                mGitLfsClient,
                mLfsUploadThrottle,
                user,
                clientMachine,
                ServerConf.Get().GetWorkbenchAllowedGitProtocols(),
                FlexibleBufferPool.Shared,
                ct).GetAwaiter().GetResult();

            // An empty publish, or one made on a subbranch, leaves the stored connection
            // untouched. Only a publish to the connected branch moves its loaded commit.
            if (gitPublishResult.IsEmpty || gitPublishResult.IsOnSubbranch)
                return gitPublishResult;

            // Re-saves the stored URL, token, branch and access id unchanged, with NewChangeset as
            // the new loaded commit.
            WorkspaceStoreFactory.Get().SaveGitConnection(
                orgId,
                repId,
                gitConnection.RepositoryUrl,
                gitConnection.Token,
                gitConnection.Branch,
                gitPublishResult.NewChangeset,
                gitConnection.AccessId);

            return gitPublishResult;
        }

        PublishResult IServerCloudWorkspaceHandler.PublishUvcsChanges(
            uint orgId,
            RepId repId,
            string comment,
            bool bPublishOnSubbranch,
            string subbranchName,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            List<UvcsConnectionInfo> uvcsConnections = WorkspaceQueryFactory.Get().GetUvcsConnections(orgId, repId);

            if (uvcsConnections.Count == 0)
                throw new CmException("UVCS_CONNECTION_DOESNT_EXIST");

            // Only the first connection returned is used.
            UvcsConnectionInfo uvcsConnection = uvcsConnections[0];

            return PublishUvcsWorkspaceChanges.Publish(
                orgId,
                repId,
                uvcsConnection.Id,
                uvcsConnection.TargetServer,
                uvcsConnection.TargetRepId,
                uvcsConnection.TargetId,
                comment,
                bPublishOnSubbranch,
                subbranchName,
                user,
                clientMachine,
                ct);
        }

        /// <summary>
        /// Pulls from the connected Git branch starting at the stored sync point, then merges any
        /// pulled changes into the workspace. The sync point is recorded only after the pull, and
        /// the merge when there is one, has completed.
        /// </summary>
        PullResult IServerCloudWorkspaceHandler.PullGitChanges(
            uint orgId,
            RepId repId,
            string gitToken,
            string gitTokenUser,
            WorkbenchMergeResolution resolution,
            bool bDiscardPendingPublish,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            GitCredentials? credentials = !String.IsNullOrEmpty(gitToken)
                ? new GitCredentials(gitTokenUser, gitToken) : null;

            GitConnectionInfo gitConnection = WorkspaceQueryFactory.Get().GetGitConnection(orgId, repId);

            if (gitConnection == null)
                throw new CmException("GIT_CONNECTION_DOESNT_EXIST");

            CheckAllowedGitHost.ThrowIfBlocked(gitConnection.RepositoryUrl);

            // The sync attribute holds the changeset, commit SHA and commit date of the last sync.
            // Without it there is no base to pull against, so the call fails before any network
            // work.
            if (!WorkbenchSyncChangesetAttribute.TryGet(
                    orgId, repId,
                    out long syncCsetId,
                    out string syncCommitSha,
                    out DateTime syncCommitDate))
                throw new CmException("WORKSPACE_NOT_PROPERLY_LINKED");

            // The same user is passed for two of the parameters.
            GitPullResult gitPullResult = PullGitWorkspaceChanges.Pull(
                orgId,
                repId,
                gitConnection.RepositoryUrl,
                gitConnection.Branch,
                gitConnection.LoadedCommitSha,
                syncCsetId,
                syncCommitSha,
                syncCommitDate,
                bDiscardPendingPublish,
                credentials,
                ServerConf.Get().GetGitTmpPath(),
                user,
                user,
                clientMachine,
                ServerConf.Get().GetWorkbenchAllowedGitProtocols(),
                FlexibleBufferPool.Shared,
                ct).GetAwaiter().GetResult();

            // An empty pull returns without recording a new sync point.
            if (gitPullResult.IsEmpty)
                return PullResult.Empty;

            // When there is nothing to merge, only the commit moves forward; the sync changeset
            // stays syncCsetId.
            if (!gitPullResult.HasChanges)
            {
                SaveGitSyncPoint(orgId, repId, gitConnection, syncCsetId, gitPullResult.CommitSha);
                return PullResult.BuildWithoutChanges(gitPullResult.CommitSha);
            }

            // The merge runs before the sync point is saved. A failed merge, which also deletes
            // the pulled changeset, therefore leaves the stored sync point and loaded commit
            // unchanged.
            long newChangeset = MergePulled(
                orgId,
                repId,
                gitPullResult.ChangesetId,
                resolution,
                user,
                clientMachine,
                ct);

            // After a merge, the sync changeset recorded is the pulled changeset, not the merge
            // result newChangeset.
            SaveGitSyncPoint(orgId, repId, gitConnection, gitPullResult.ChangesetId, gitPullResult.CommitSha);

            return PullResult.BuildWithChanges(gitPullResult.CommitSha, newChangeset);
        }

        /// <summary>
        /// Writes the sync attribute, then re-saves the Git connection with its stored URL, token,
        /// branch and access id and with commitSha as the loaded commit. Both pull outcomes that
        /// have work use it, so the two records move together.
        /// </summary>
        static void SaveGitSyncPoint(
            uint orgId,
            RepId repId,
            GitConnectionInfo gitConnection,
            long syncCsetId,
            string commitSha)
        {
            WorkbenchSyncChangesetAttribute.Set(orgId, repId, syncCsetId, commitSha);

            WorkspaceStoreFactory.Get().SaveGitConnection(
                orgId,
                repId,
                gitConnection.RepositoryUrl,
                gitConnection.Token,
                gitConnection.Branch,
                commitSha,
                gitConnection.AccessId);
        }

        /// <summary>
        /// Follows the same flow as PullGitChanges against the first UVCS connection. The sync
        /// identifier is the target changeset GUID as a string instead of a commit SHA, and the
        /// stored sync date is discarded.
        /// </summary>
        PullResult IServerCloudWorkspaceHandler.PullUvcsChanges(
            uint orgId,
            RepId repId,
            WorkbenchMergeResolution resolution,
            bool bDiscardPendingPublish,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            List<UvcsConnectionInfo> uvcsConnections = WorkspaceQueryFactory.Get().GetUvcsConnections(orgId, repId);

            if (uvcsConnections.Count == 0)
                throw new CmException("UVCS_CONNECTION_DOESNT_EXIST");

            UvcsConnectionInfo uvcsConnection = uvcsConnections[0];

            if (!WorkbenchSyncChangesetAttribute.TryGet(
                    orgId, repId, out long syncCsetId, out string syncCommitSha, out DateTime _))
                throw new CmException("WORKSPACE_NOT_PROPERLY_LINKED");

            UvcsPullResult uvcsPull = PullUvcsWorkspaceChanges.Pull(
                orgId,
                repId,
                uvcsConnection.TargetServer,
                uvcsConnection.TargetRepId,
                uvcsConnection.TargetId,
                uvcsConnection.LoadedChangesetId,
                syncCsetId,
                syncCommitSha,
                bDiscardPendingPublish,
                user,
                user,
                clientMachine,
                ct);

            if (uvcsPull.IsEmpty)
                return PullResult.Empty;

            if (!uvcsPull.HasChanges)
            {
                SaveUvcsSyncPoint(orgId, repId, uvcsConnection, syncCsetId, uvcsPull);
                return PullResult.BuildWithoutChanges(uvcsPull.TargetChangesetGuid.ToString());
            }

            long newChangeset = MergePulled(
                orgId,
                repId,
                uvcsPull.ChangesetId,
                resolution,
                user,
                clientMachine,
                ct);

            SaveUvcsSyncPoint(orgId, repId, uvcsConnection, uvcsPull.ChangesetId, uvcsPull);

            return PullResult.BuildWithChanges(uvcsPull.TargetChangesetGuid.ToString(), newChangeset);
        }

        /// <summary>
        /// Keeps the connection's target id and type and sets its loaded changeset to the pulled
        /// target changeset. The attribute's commit field receives the target changeset GUID.
        /// </summary>
        static void SaveUvcsSyncPoint(
            uint orgId,
            RepId repId,
            UvcsConnectionInfo uvcsConnection,
            long syncCsetId,
            UvcsPullResult pulled)
        {
            WorkbenchSyncChangesetAttribute.Set(
                orgId, repId, syncCsetId, pulled.TargetChangesetGuid.ToString());

            WorkspaceStoreFactory.Get().UpdateUvcsConnectionTarget(
                orgId,
                repId,
                uvcsConnection.Id,
                uvcsConnection.TargetId,
                uvcsConnection.TargetType,
                pulled.TargetChangesetId,
                SystemDateTime.GetDateTime());
        }

        /// <summary>
        /// Any exception from the merge deletes the pulled changeset before rethrowing. The bare
        /// throw keeps the original exception and its stack trace.
        /// </summary>
        static long MergePulled(
            uint orgId,
            RepId repId,
            long pulledCsetId,
            WorkbenchMergeResolution resolution,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            try
            {
                return MergePulledChangeset.Merge(
                    orgId, repId, pulledCsetId, resolution, user, clientMachine, ct);
            }
            catch
            {
                DeletePulledChangeset(orgId, repId, pulledCsetId, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Called from MergePulled's catch block, so its own failures are logged and swallowed,
        /// letting the merge exception be the one that propagates.
        /// </summary>
        static void DeletePulledChangeset(
            uint orgId,
            RepId repId,
            long pulledCsetId,
            SEID user,
            string clientMachine)
        {
            try
            {
                ServiceGarage.Get().FindService<IServerItemHandler>(
                    "ItemHandler"
                ).DeleteChangeset(orgId, repId, pulledCsetId, Constants.IMPLICIT_TRANSACTION, user, clientMachine);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error deleting the pulled changeset {0} on rep:{1}. Error:{2}{3}{4}",
                    pulledCsetId, repId, ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        static List<RepositoryInfo> GetWorkspaceRepositories(
            uint orgId,
            ListCloudWorkspacesOptions options,
            SEID user)
        {
            // With OnlySharedWithMe, the result is the repositories behind the user's shares,
            // looked up by id.
            if (options.HasFlag(ListCloudWorkspacesOptions.OnlySharedWithMe))
            {
                List<WorkspaceShareInfo> sharesForUser =
                    WorkspaceQueryFactory.Get().GetWorkspaceSharesForUser(orgId, user);

                // No shares means an empty result without querying repositories with an empty id
                // set.
                if (sharesForUser.Count == 0)
                    return new List<RepositoryInfo>(0);

                return RepositoryQueryFactory.Get().GetRepositoryInfoListByIds(
                    orgId, sharesForUser.Select(share => share.RepositoryId).ToHashSet());
            }

            // Without the flag, every WorkspaceStorage repository in the organization is returned,
            // whatever the user's shares.
            return RepositoryQueryFactory.Get().GetAllRepositories(orgId, RepositoryType.WorkspaceStorage);
        }

        static Guid GetTransactionIdForWorkspaceLock(Guid trId)
        {
            if (trId.Equals(Constants.IMPLICIT_TRANSACTION) ||
                trId.Equals(Constants.NO_TRANSACTION))
                return Guid.NewGuid();
            return trId;
        }

        /// <summary>
        /// Strips the deleted repository's GUID and name tokens from WorkspaceStorage triggers,
        /// then updates or deletes each trigger whose filter changed.
        /// </summary>
        static void CleanUpDeletedWorkspaceTriggers(uint orgId, RepId repId)
        {
            TriggerInfo[] triggers = DataQueryFactory.Get().GetAllTriggers(orgId, RepositoryType.WorkspaceStorage);

            // With no triggers, the repository lookup is skipped.
            if (triggers.Length == 0)
                return;

            RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId);

            if (repInfo == null)
                return;

            // The GUID uses the hyphenated "D" format, so the token looks like
            // repguid:xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
            string repGuid = "repguid:" + repInfo.GUID.ToString("D");
            string repName = "rep:" + repInfo.Name;

            foreach (TriggerInfo trInfo in triggers)
            {
                if (String.IsNullOrEmpty(trInfo.Filter))
                    continue;

                // The GUID token is matched case-insensitively and the name token
                // case-sensitively. The name pass runs on the result of the GUID pass.
                string newFilter = CleanTriggerFilter(
                    trInfo.Filter, repGuid, StringComparison.OrdinalIgnoreCase);
                newFilter = CleanTriggerFilter(
                    newFilter, repName, StringComparison.Ordinal);

                // A trigger whose filter mentions neither token is left alone.
                if (trInfo.Filter == newFilter)
                    continue;

                if (String.IsNullOrEmpty(newFilter))
                {
                    DataStoreFactory.Get().DeleteRepositoriesTrigger(orgId, trInfo);
                    continue;
                }

                // A filter that still names a repository or project is saved; one left with only
                // other kinds of filters is deleted, like an emptied one. Example: 'rep:a,rep:b'
                // with 'rep:a' removed becomes 'rep:b' and is updated.
                if (FilterTrigger.GetIndividualFilters(newFilter).
                    Where(FilterTrigger.IsRepositoryOrProjectFilter).
                    Any())
                {
                    trInfo.Filter = newFilter;
                    DataStoreFactory.Get().UpdateRepositoriesTrigger(orgId, trInfo);
                    continue;
                }

                DataStoreFactory.Get().DeleteRepositoriesTrigger(orgId, trInfo);
            }
        }

        /// <summary>
        /// Removes the first occurrence of filterToRemove from a comma-separated filter list,
        /// together with one adjoining comma. In every other case the input is returned unchanged.
        /// </summary>
        static string CleanTriggerFilter(
            string triggerFilter,
            string filterToRemove,
            StringComparison stringComparison)
        {
            if (String.IsNullOrEmpty(triggerFilter))
                return triggerFilter;

            // Example: removing 'rep:a' from 'rep:b,rep:a' finds index 6. Since 6 + 5 equals the
            // length 11, the last-filter case applies and Substring(0, 5) returns 'rep:b',
            // dropping the preceding comma.
            int index = triggerFilter.IndexOf(filterToRemove, stringComparison);

            // Not found returns the same string, which the caller detects by comparing it with the
            // original filter.
            if (index < 0)
                return triggerFilter;

            // it was the only filter in the trigger
            if (triggerFilter.Length == filterToRemove.Length)
                return string.Empty;

            // it was the last filter in the trigger
            if (triggerFilter.Length == index + filterToRemove.Length)
                return triggerFilter.Substring(0, index - 1);

            // next char should be ','
            if (triggerFilter[index + filterToRemove.Length] != ',')
                return triggerFilter;

            // The match is followed by a comma here, so the match and that comma are removed:
            // 'rep:a,rep:b' with Remove(0, 6) gives 'rep:b'. A match followed by another
            // character, such as 'rep:a' inside 'rep:ab,rep:c', was returned unchanged above.
            return triggerFilter.Remove(index, filterToRemove.Length + 1);
        }

        static void TryAddWorkspaceShares(
            uint orgId,
            RepId repId,
            string shareName,
            List<SEID> users,
            string repName,
            SEID repOwner,
            ILockPerOrganization createWorkspaceLock)
        {
            // An empty or null shareName falls back to the repository name.
            string name = String.IsNullOrEmpty(shareName) ? repName : shareName;

            // Uses the same organization lock as CreateWorkspace, so these name checks and saves
            // do not interleave with a create or another share.
            createWorkspaceLock.Acquire(orgId);
            try
            {
                // Shares are loaded per user, because a share name only has to be unique among
                // that user's own shares.
                foreach (SEID user in users)
                {
                    List<WorkspaceShareInfo> workspaceShares =
                        WorkspaceQueryFactory.Get().GetWorkspaceSharesForUser(orgId, user);

                    WorkspaceShareInfo existing = workspaceShares.FirstOrDefault(
                        d => d.RepositoryId.Equals(repId));

                    // A user who already has a share of this repository keeps it under its current
                    // name; nothing is renamed or added.
                    if (existing != null)
                        continue;

                    if (!workspaceShares.Any(d => d.Name.Equals(name)))
                    {
                        WorkspaceStoreFactory.Get().SaveWorkspaceShare(orgId, repId, name, user);
                        continue;
                    }

                    // The suffix counter starts at 1 and stops at the first free name. Example:
                    // with 'proj' and 'proj(1)' already held, it tries 'proj(1)', then 'proj(2)',
                    // and saves 'proj(2)'.
                    int i = 1;
                    string freeName;
                    do
                    {
                        freeName = $"{name}({i++})";
                    } while (workspaceShares.Any(d => d.Name.Equals(freeName)));

                    WorkspaceStoreFactory.Get().SaveWorkspaceShare(
                        orgId, repId, freeName, user);
                }
            }
            finally
            {
                createWorkspaceLock.Release(orgId);
            }
        }

        static void TryRemoveWorkspaceShares(
            uint orgId,
            RepId repId,
            List<SEID> users,
            ILockPerOrganization createWorkspaceLock)
        {
            // An empty list returns without taking the lock.
            if (users.Count == 0)
                return;

            var userSet = new HashSet<SEID>(users);

            createWorkspaceLock.Acquire(orgId);
            try
            {
                // Loads all shares of this repository once and deletes only those whose user is in
                // the set. Requested users with no share are ignored.
                List<WorkspaceShareInfo> workspaceShares =
                    WorkspaceQueryFactory.Get().GetWorkspaceSharesForRepIds(orgId, new HashSet<RepId> { repId });

                foreach (WorkspaceShareInfo share in workspaceShares)
                {
                    if (!userSet.Contains(share.User))
                        continue;

                    WorkspaceStoreFactory.Get().DeleteWorkspaceShare(orgId, repId, share.User);
                }
            }
            finally
            {
                createWorkspaceLock.Release(orgId);
            }
        }

        /// <summary>
        /// Per-organization lock shared by CreateWorkspace, DeleteWorkspace and the share add and
        /// remove helpers. Every method that acquires it releases it in a finally block.
        /// </summary>
        ILockPerOrganization mCreateWorkspaceLock = LockPerOrganization.Build("createworkspacelock");
        /// <summary>
        /// These three LFS fields are built in InitService, remain null when workspaces and
        /// workbenches are disabled, and are disposed in ShutdownService.
        /// </summary>
        HttpClient mLfsHttpClient;
        GitLfsClient mGitLfsClient;
        Throttle mLfsUploadThrottle;

        static readonly ILog mLog = LogManager.GetLogger("CloudWorkspaceHandler");
    }
}
