/*
 * Produces a status report of a cloud workspace repository's pending changes against the head of
 * its main branch. Get resolves the organization id and runs GetStatus inside an authenticated
 * organization call. GetStatus loads the workspace's UVCS connections and the main branch head.
 * When connections exist, it also indexes them by path and searches the working tree for changes
 * of the requested types. BuildResponseFromChanges then maps those changes into a StatusResponse,
 * caching target repository lookups per server and repository for the duration of one build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.Utils;
using WebAdmin.WorkspaceApi.Controllers.Models.Responses;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Status;
using WebAdmin.WebApi.Controllers.Queries;
using PlasticPipe.Server;

namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class GetWorkspaceStatus
    {
        public static StatusResponse Get(
            string organization,
            RepId cloudWkRepId,
            StatusChangeType? changeTypeFilter,
            bool bIgnoreCase,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // The id is resolved before entering the authenticated call, and the lambda captures
            // it, so GetStatus receives a numeric id rather than the organization name.
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            // The work runs as a deferred lambda, so none of the status queries execute unless
            // RunForOrganization invokes it; the transaction passed down is the implicit one.
            return AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => GetStatus(
                    orgId,
                    cloudWkRepId,
                    changeTypeFilter,
                    bIgnoreCase,
                    Constants.IMPLICIT_TRANSACTION,
                    user),
                false);
        }

        /// <summary>
        /// Every query here uses the same organization, repository and user, and the main branch's
        /// changeset number serves both as the head reported to the caller and as the tree searched
        /// for changes.
        /// </summary>
        static StatusResponse GetStatus(
            uint orgId,
            RepId cloudWkRepId,
            StatusChangeType? changeTypeFilter,
            bool bIgnoreCase,
            Guid trId,
            SEID user)
        {
            List<WorkspaceUvcsConnectionMetadata> uvcsConnectionMetadatas =
                GetWorkspaceUvcsConnectionMetadatas.Get(orgId, cloudWkRepId, user);

            BranchInfo workingBranchInfo = GetMainBranch.FromRep(
                orgId, cloudWkRepId, user);

            // Only this changeset's GUID is used, as the HeadChangeset of the response version.
            ChangesetInfo workingBranchHeadInfo =
                DataQueryFactory.Get().FindChangesetByNumber(
                    orgId, cloudWkRepId, workingBranchInfo.Changeset, trId);

            // With no UVCS connections there is nothing to compare against, so the tree is not
            // loaded and no search runs; passing null changes yields an empty Changes list.
            if (uvcsConnectionMetadatas.Count == 0)
            {
                return BuildResponseFromChanges(
                    orgId, cloudWkRepId, workingBranchHeadInfo.GUID,
                    uvcsConnectionMetadatas, null, user);
            }

            TreeNode workingTree = GetWorkingTree.FromChangesetId(
                orgId, cloudWkRepId, workingBranchInfo.Changeset, user);

            // The comparer follows bIgnoreCase, so with it set, paths such as "Assets/A" and
            // "assets/a" map to the same index key.
            Dictionary<string, UvcsConnectionMetadata> indexByPath =
                BuildUvcsConnectionsIndex.ByPath(uvcsConnectionMetadatas,
                bIgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

            List<ChangeInfo> changes = SearchChanges.Search(
                orgId, cloudWkRepId, workingTree, indexByPath, bIgnoreCase,
                GetSearchingTypes(changeTypeFilter),
                SearchChanges.DefaultLoadFilterRules, user);

            return BuildResponseFromChanges(
                orgId, cloudWkRepId, workingBranchHeadInfo.GUID,
                uvcsConnectionMetadatas, changes, user);
        }

        /// <summary>
        /// A supplied filter is cast numerically, which relies on StatusChangeType values lining up
        /// with the ChangeTypes flags; without a filter, the union of the ten flags below is
        /// searched.
        /// </summary>
        static ChangeTypes GetSearchingTypes(StatusChangeType? changeTypeFilter)
        {
            if (changeTypeFilter.HasValue)
                return (ChangeTypes)changeTypeFilter.Value;

            return
                ChangeTypes.Private |
                ChangeTypes.Added |
                ChangeTypes.Deleted |
                ChangeTypes.LocallyDeleted |
                ChangeTypes.Changed |
                ChangeTypes.CheckedOut |
                ChangeTypes.Copied |
                ChangeTypes.Replaced |
                ChangeTypes.Moved |
                ChangeTypes.Ignored;
        }

        static StatusResponse BuildResponseFromChanges(
            uint orgId,
            RepId cloudWkRepId,
            Guid headCsetGuid,
            List<WorkspaceUvcsConnectionMetadata> uvcsConnectionMetadatas,
            List<ChangeInfo> changes,
            SEID user)
        {
            StatusResponse result = new StatusResponse();

            result.WorkspaceVersion = new WorkspaceVersionResponse()
            {
                HeadChangeset = headCsetGuid,
                LastGrantedAccessModifiedTime =
                    SecurityManager.LastTreesSecurityModifiedTime.Get(
                    orgId, cloudWkRepId),
            };

            // UvcsConnections stays unset when the list is null or empty, rather than becoming an
            // empty list.
            if (uvcsConnectionMetadatas != null && uvcsConnectionMetadatas.Count > 0)
            {
                // Each entry pairs the connection id with the id of its metadata, which acts as
                // that connection's version.
                result.WorkspaceVersion.UvcsConnections =
                    uvcsConnectionMetadatas.Select(
                        conn => new WorkspaceVersionResponse.UvcsConnection()
                        {
                            Id = conn.Id,
                            Version = conn.Metadata.Id,
                        }
                    ).ToList();
            }

            // Changes is always a non-null list, even when nothing was found.
            if (changes == null || changes.Count == 0)
            {
                result.Changes = new List<StatusResponse.Change>(0);
                return result;
            }

            result.Changes = new List<StatusResponse.Change>(changes.Count);

            // The current repository's info is fetched once, only when there is at least one
            // change, and is shared by every change that carries new cloud workspace content.
            RepositoryInfo currentCloudRepoInfo =
                GetRepositoryHandler().GetRepositoryInfo(orgId, cloudWkRepId, user, CmEnvironment.MachineName);

            // This cache lives only for one response build, so repository info is never reused
            // across requests.
            Dictionary<RepIdWithServer, RepositoryInfo> targetRepInfoCache =
                new Dictionary<RepIdWithServer, RepositoryInfo>(
                    new RepIdWithServerEqualityComparer());

            foreach (ChangeInfo change in changes)
            {
                StatusResponse.Change newChange = new StatusResponse.Change()
                {
                    ChangeType = GetStatusChangeType(change.ChangeTypes),
                    Path = change.Path,
                    SourcePath = change.OldPath,
                    DataType = GetDataType.FromEnumRevisionType(change.DataType),
                    NewFsProtection = change.NewItemFsProtection,
                    OldFsProtection = change.OldItemFsProtection,
                };

                if (change.NewContentOnCloudWorkspace != null)
                {
                    newChange.NewContentOnCloudWorkspace =
                        new StatusResponse.Change.CloudWorkspaceContentInfo()
                        {

                            WorkspaceRepositoryId = currentCloudRepoInfo.Id.ToString(),
                            WorkspaceRepositoryName = currentCloudRepoInfo.Name,
                            WorkspaceGuid = currentCloudRepoInfo.GUID,

                            RevisionId = (int)change.NewContentOnCloudWorkspace.Id,
                            RevisionGuid = change.NewContentOnCloudWorkspace.GUID,
                            Size = change.NewContentOnCloudWorkspace.Size,
                            UtcTimeStamp = change.NewContentOnCloudWorkspace.UtcTimeStamp,
                            ItemId = change.NewContentOnCloudWorkspace.ItemId,
                        };
                }

                // Old content on a UVCS server may belong to a different repository or server, so
                // its name and id are resolved through GetTargetRepositoryInfo instead of reusing
                // currentCloudRepoInfo.
                if (change.OldContentOnUvcs != null)
                {
                    RepositoryInfo targetRepository = GetTargetRepositoryInfo(
                        change.OldContentOnUvcs.Server,
                        change.OldContentOnUvcs.RepId,
                        targetRepInfoCache);

                    newChange.OldContentOnUVCS =
                        new StatusResponse.Change.UvcsContentInfo()
                        {
                            Server = change.OldContentOnUvcs.Server,
                            RepositoryName = targetRepository.Name,
                            RepositoryId = targetRepository.Id.ToString(),
                            RevisionId = (int)change.OldContentOnUvcs.RevisionInfo.Id,
                            Size = change.OldContentOnUvcs.RevisionInfo.Size,
                            UtcTimeStamp = change.OldContentOnUvcs.RevisionInfo.UtcTimeStamp,
                            ItemId = change.OldContentOnUvcs.RevisionInfo.ItemId,
                        };
                }

                result.Changes.Add(newChange);
            }

            return result;
        }

        static StatusChangeType GetStatusChangeType(
            ChangeTypes changeTypes)
        {
            return (StatusChangeType)changeTypes;
        }

        /// <summary>
        /// On a cache miss, the target server's repository handler is queried and its result is
        /// stored. For example, five changes whose old content sits in the same repository on the
        /// same server cause one remote lookup and four cache hits.
        /// </summary>
        static RepositoryInfo GetTargetRepositoryInfo(
            string server,
            RepId repId,
            Dictionary<RepIdWithServer, RepositoryInfo> targetRepInfoCache)
        {
            RepIdWithServer repIdWithServer =
                new RepIdWithServer(server, repId);

            if (targetRepInfoCache.TryGetValue(repIdWithServer, out RepositoryInfo cachedRepInfo))
                return cachedRepInfo;

            RepositoryInfo info = GetTargetHandler
                .GetRepositoryHandler(server)
                .GetRepositoryInfo(repId);

            // Add cannot collide here because TryGetValue has just reported the key absent.
            targetRepInfoCache.Add(repIdWithServer, info);

            return info;
        }

        /// <summary>
        /// The handler is found by service name and cast; a registered service of another type
        /// would make the cast throw.
        /// </summary>
        static Codice.CM.Interfaces.IServerRepositoryHandler GetRepositoryHandler()
        {
            return (Codice.CM.Interfaces.IServerRepositoryHandler)
                ServiceGarage.Get().FindExternalService("RepositoryHandler");
        }

        /// <summary>
        /// Serves as the cache key, combining the server string with the repository id because the
        /// same RepId can exist on different servers.
        /// </summary>
        readonly struct RepIdWithServer
        {
            internal RepIdWithServer(string server, RepId repId)
            {
                Server = server;
                RepId = repId;
            }

            public readonly string Server;
            public readonly RepId RepId;
        }

        /// <summary>
        /// Repository ids must match exactly, while server names match regardless of case, so
        /// "Host:8087" and "host:8087" share one cache entry. The hash code uses only the RepId,
        /// which keeps it consistent with this case-insensitive equality.
        /// </summary>
        class RepIdWithServerEqualityComparer : IEqualityComparer<RepIdWithServer>
        {
            public bool Equals(RepIdWithServer x, RepIdWithServer y)
            {
                if (!x.RepId.Equals(y.RepId))
                    return false;

                return x.Server.Equals(y.Server, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(RepIdWithServer obj)
            {
                return obj.RepId.GetHashCode();
            }
        }
    }
}
