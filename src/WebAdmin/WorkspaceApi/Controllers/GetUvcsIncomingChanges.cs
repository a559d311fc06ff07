/*
 * Works out which changes from the connected UVCS repository a cloud partial workspace would
 * receive, and where they clash with the workspace's own content. Get resolves the organization
 * and runs GetIncomingChanges inside an authenticated call. That method locks the workspace and
 * loads the connection. It builds the cloud tree from the main branch head and the UVCS tree from
 * the target head, replays pending local changes in memory, and then calculates the out-of-date
 * items. BuildResponseFromOutOfDateResult turns the result into changes, file conflicts and a
 * workspace version, resolving owner names once per distinct SEID. The lock is released in a
 * finally block, so early returns and exceptions inside the try also free it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Update.Partial;
using Codice.CM.Data;
using Codice.CM.Server;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkspaceApi.Controllers.Models.Responses;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Update;

namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class GetUvcsIncomingChanges
    {
        /// <summary>
        /// Resolves the numeric organization id from its name before the authenticated callback
        /// runs, so the lambda captures it, and passes the implicit transaction down to the worker.
        /// </summary>
        public static IActionResult Get(
            string organization,
            RepId cloudWkRepId,
            bool bIgnoreCase,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint cloudOrgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => GetIncomingChanges(
                    organization: organization,
                    cloudOrgId: cloudOrgId,
                    cloudWkRepId: cloudWkRepId,
                    bIgnoreCase: bIgnoreCase,
                    trId: Constants.IMPLICIT_TRANSACTION,
                    user: user), 
                false);
        }

        /// <summary>
        /// Every step that loads data runs while the cloud workspace lock is held, so the trees,
        /// local changes and out-of-date calculation are taken while it is held.
        /// </summary>
        static IActionResult GetIncomingChanges(
            string organization,
            uint cloudOrgId,
            RepId cloudWkRepId,
            bool bIgnoreCase,
            Guid trId,
            SEID user)
        {
            // A fresh Guid tags this request's lock, so ReleaseLocks frees only what was acquired
            // here.
            var cloudLockId = Guid.NewGuid();
            // Lock is taken before the try block: if Lock itself throws, the finally block does
            // not run and ReleaseLocks is not called.
            LockCloudWorkspace.Lock(cloudOrgId, cloudWkRepId, cloudLockId);

            try
            {
                List<WorkspaceUvcsConnectionMetadata> wkUvcsConnections =
                    GetWorkspaceUvcsConnectionMetadatas.Get(cloudOrgId, cloudWkRepId, user);

                // When the connection list fails validation, the prepared failure response is
                // returned as is; the finally block still releases the lock.
                if (!CheckUvcsConnection.TryEnsureRequiredValidConnection(wkUvcsConnections, out ObjectResult failureResponse))
                    return failureResponse;

                // Only the first connection is used from here on; any later entries in the list
                // are not read by this method.
                var wkConnectionMetadata = wkUvcsConnections[0];

                // Standard workspaces are rejected with a bad request, so only partial workspaces
                // go on to the update calculation.
                if (wkConnectionMetadata.Metadata.WorkspaceType == Codice.CM.Common.Workspaces.UvcsConnectionWorkspaceType.Standard)
                {
                    return BuildProblemResult.FromBadRequestMessage(
                        "The update is supported only on partial workspaces");
                }

                // The single bIgnoreCase flag yields both a StringComparer for keyed collections
                // and a StringComparison for span lookups, so every path match in this request
                // uses the same case rule.
                var pathComparer = bIgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

                var pathComparison = bIgnoreCase
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;

                // The cloud head is the main branch's changeset number, looked up as a
                // ChangesetInfo to obtain both its id (for the tree) and its GUID (for the
                // workspace version).
                var mainBranch = GetMainBranch.FromRep(cloudOrgId, cloudWkRepId, user);
                ChangesetInfo cloudLastChangeset =
                    DataQueryFactory.Get().FindChangesetByNumber(
                        cloudOrgId, cloudWkRepId, mainBranch.Changeset, trId);

                // A recursive tree of the whole cloud head; GetWorkingTree throws rather than
                // returning null for an invalid changeset.
                var cloudWkTree = GetWorkingTree.FromChangesetId(
                    cloudOrgId, cloudWkRepId, cloudLastChangeset.ChangesetId, user);

                // The UVCS head depends on the connection's target type and id, and its tree is
                // the state the out-of-date items are computed against.
                var uvcsHeadChangeset = GetUvcsTargetHeadChangeset.Get(
                    wkConnectionMetadata.Metadata.Server,
                    wkConnectionMetadata.Metadata.RepositoryId,
                    wkConnectionMetadata.Metadata.TargetType,
                    wkConnectionMetadata.Metadata.TargetId);

                var uvcsWkTree = GetUvcsTree.FromChangesetId(
                    wkConnectionMetadata.Metadata.Server,
                    wkConnectionMetadata.Metadata.RepositoryId,
                    uvcsHeadChangeset.ChangesetId);

                // Connections are indexed by path with the same case rule as the rest of the
                // request before the local change search.
                List<WorkspaceApi.Controllers.Uvcs.Status.ChangeInfo> localChanges =
                    WorkspaceApi.Controllers.Uvcs.Status.SearchChanges.Search(
                        cloudOrgId,
                        cloudWkRepId,
                        cloudWkTree,
                        BuildUvcsConnectionsIndex.ByPath(wkUvcsConnections, pathComparer),
                        bIgnoreCase,
                        // if a file has been changed to be exclusive-checkout, for example,
                        // for uvcs is not a change (chstatus), it has been applied the main branch changeset,
                        // but for cloud it should not be applied to be able to perform checkout
                        ChangeTypes.Changed | ChangeTypes.LocallyDeleted,
                        WorkspaceApi.Controllers.Uvcs.Status.SearchChanges.DefaultLoadFilterRules,
                        user);

                // Replaying local changes is skipped entirely when the search found none.
                if (localChanges.Count > 0)
                {
                    // local changes (added, moved and changed) that has not yet been sent to uvcs
                    // could not be version controlled yet (checked in). We need to apply the pending
                    // local changes in memory to know how this local changes could conflict with
                    // the incomming changes
                    ApplyLocalChanges.ApplyInMemory(
                        cloudOrgId,
                        cloudWkRepId,
                        localChanges,
                        wkConnectionMetadata,
                        GetTargetHandler.GetBranchHandler(
                            wkConnectionMetadata.Metadata.Server).GetMainBranch(
                                wkConnectionMetadata.Metadata.RepositoryId),
                        pathComparison,
                        user);
                }

                OutOfDateCalculator.InvolvedChangedItems outInvolvedChangedItems;
                // Error messages collected here are not fatal; they are returned to the client as
                // the Conflicts list on both response paths.
                OutOfDateItems outOfDateResult =
                    Uvcs.Update.CalculateOutOfDateItems.Calculate(
                        wkConnectionMetadata,
                        uvcsWkTree,
                        null,
                        bIgnoreCase,
                        out outInvolvedChangedItems,
                        out List<ErrorMessage> errorMessages);

                // The cloud head GUID and the UVCS head GUID passed here end up together in the
                // WorkspaceVersion of the response.
                return BuildResponseFromOutOfDateResult(
                    organization,
                    cloudOrgId,
                    cloudWkRepId,
                    cloudLastChangeset.GUID,
                    wkConnectionMetadata.Id,
                    wkConnectionMetadata.Metadata.Id,
                    wkConnectionMetadata.Path,
                    wkConnectionMetadata.Metadata.Server,
                    wkConnectionMetadata.Metadata.RepositoryId,
                    uvcsHeadChangeset.GUID,
                    outOfDateResult,
                    errorMessages,
                    cloudWkTree,
                    pathComparer,
                    pathComparison,
                    user);
            }
            finally
            {
                // Runs on every exit from the try block, including the two early returns above.
                LockCloudWorkspace.ReleaseLocks(cloudLockId);
            }
        }

        /// <summary>
        /// Builds the HTTP result: an empty change set when nothing is out of date, a not-supported
        /// problem when any item lies under a non-root mount, or otherwise the full list of changes
        /// and file conflicts.
        /// </summary>
        static IActionResult BuildResponseFromOutOfDateResult(
            string organization,
            uint cloudOrgId,
            RepId cloudWkRepId,
            Guid cloudWkHeadCsetGuid,
            Guid connectionId,
            int connectionMetadataId,
            string uvcsRootPath,
            string uvcsServer,
            RepId uvcsRepId,
            Guid uvcsHeadCsetGuid,
            OutOfDateItems outOfDateItems,
            List<ErrorMessage> errorMessages,
            TreeNode cloudWkTree,
            StringComparer pathComparer,
            StringComparison pathComparison,
            SEID user)
        {
            // Read on both response paths so the workspace version always carries the current
            // security modification time next to the two head GUIDs.
            long lastGrantedAccessModifiedTime = SecurityManager.LastTreesSecurityModifiedTime.Get(
                cloudOrgId, cloudWkRepId);

            // With nothing out of date, no repository names or owners are resolved; the lists are
            // empty but calculation errors are still reported.
            if (!outOfDateItems.HasOutOfDateItems())
            {
                return new OkObjectResult(
                    new IncomingChangesResponse()
                    {
                        WorkspaceVersion = BuildWorkspaceVesion(
                            cloudWkHeadCsetGuid,
                            lastGrantedAccessModifiedTime,
                            connectionId,
                            connectionMetadataId,
                            uvcsHeadCsetGuid),
                        Changes = new List<IncomingChangesResponse.Change>(0),
                        FileConflicts = new List<IncomingChangesResponse.FileConflict>(0),
                        Conflicts = BuildErrorMessageModelList.FromErrorMessages(errorMessages),
                    });
            }

            List<OutOfDateItemsByMount> outOfDateItemsByMountList =
                outOfDateItems.GetOutOfDateItemsByMountList(pathComparer);

            List<GluonFileConflict> fileConflicts = outOfDateItems.GetFileConflicts();

            // Anything outside the root mount counts as an xlink and aborts the whole response
            // instead of returning a partial list.
            if(ContainsXlinks(outOfDateItemsByMountList, fileConflicts))
            {
                return BuildProblemResult.FromNotSupportedErrorMessage(
                    "Xlinks are not supported on cloud workspaces yet");
            }

            // After the xlink check the list holds zero or one group, and a single group is on the
            // root mount; an empty list is replaced by a new instance so the builders below take
            // one shape.
            var outOfDateItemsByMount = outOfDateItemsByMountList.Count == 0
                ? new OutOfDateItemsByMount()
                : outOfDateItemsByMountList[0];
            
            // Repository name, id string and cloud repository info are computed once here and
            // shared by every change and conflict built below.
            string uvcsRepName = GetUvcsRepositoryName.Get(uvcsServer, uvcsRepId);
            string uvcsRepIdStr = uvcsRepId.ToString();
            RepositoryInfo cloudWkRepInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(
                cloudOrgId, cloudWkRepId);

            // All UVCS owner names are fetched in one batch before building entries, because the
            // builders below read names only from this map.
            Dictionary<SEID, string> uvcsUserNameBySeid = ResolveUvcsOwners(
                uvcsServer,
                outOfDateItemsByMount,
                fileConflicts);

            return new OkObjectResult(
                new IncomingChangesResponse()
                {
                    WorkspaceVersion = BuildWorkspaceVesion(
                        cloudWkHeadCsetGuid,
                        lastGrantedAccessModifiedTime,
                        connectionId,
                        connectionMetadataId,
                        uvcsHeadCsetGuid),
                    Changes = BuildChanges(
                        outOfDateItemsByMount,
                        uvcsRootPath,
                        uvcsServer,
                        uvcsRepName,
                        uvcsRepIdStr,
                        uvcsUserNameBySeid),
                    FileConflicts = BuildFilesConflicts(
                        fileConflicts,
                        organization,
                        cloudWkRepInfo,
                        cloudWkTree,
                        uvcsRootPath,
                        uvcsServer,
                        uvcsRepName,
                        uvcsRepIdStr,
                        uvcsUserNameBySeid,
                        pathComparison),
                    Conflicts = BuildErrorMessageModelList.FromErrorMessages(errorMessages),
                });
        }

        /// <summary>
        /// The version holds exactly one UVCS connection entry, whose Version is the connection
        /// metadata id and whose HeadChangeset is the UVCS head used for this calculation.
        /// </summary>
        static WorkspaceVersionResponse BuildWorkspaceVesion(
            Guid cloudWkHeadCsetGuid,
            long lastGrantedAccessModifiedTime,
            Guid connectionId, 
            int connectionMetadataId,
            Guid uvcsHeadCsetGuid)
        {
            return new WorkspaceVersionResponse()
            {
                HeadChangeset = cloudWkHeadCsetGuid,
                LastGrantedAccessModifiedTime = lastGrantedAccessModifiedTime,
                UvcsConnections = new List<WorkspaceVersionResponse.UvcsConnection>()
                {
                    new WorkspaceVersionResponse.UvcsConnection()
                    {
                        Id = connectionId,
                        Version = connectionMetadataId,
                        HeadChangeset = uvcsHeadCsetGuid,
                    }
                }
            };
        }

        /// <summary>
        /// Collects the distinct owner SEIDs of conflict sources and of every change list, then
        /// resolves them with a single call to the UVCS security handler. For example, a conflict
        /// owned by A, an added file by A and a changed file by B give the set {A, B}, one call
        /// with two SEIDs and a two-entry map.
        /// </summary>
        static Dictionary<SEID, string> ResolveUvcsOwners(
            string uvcsServer,
            OutOfDateItemsByMount outOfDateItems,
            List<GluonFileConflict> fileConflicts)
        {
            // A HashSet keeps each SEID once, so an owner of many revisions is resolved only once.
            var uniqueSeids = new HashSet<SEID>(
                fileConflicts.Select(conflict => conflict.Source.Owner));

            // Added, changed and deleted diffs without RevInfo are filtered out and add no owner.
            uniqueSeids.UnionWith(
                outOfDateItems.Added
                    .Where(diff => diff.RevInfo != null)
                    .Select(diff => diff.RevInfo.Owner));

            uniqueSeids.UnionWith(
                outOfDateItems.Changed
                    .Where(diff => diff.RevInfo != null)
                    .Select(diff => diff.RevInfo.Owner));

            uniqueSeids.UnionWith(
                outOfDateItems.Deleted
                    .Where(diff => diff.RevInfo != null)
                    .Select(diff => diff.RevInfo.Owner));

            uniqueSeids.UnionWith(outOfDateItems.Moved.Select(diff => diff.RevInfo.Owner));

            // The array fixes one order, which is used both for the request and for pairing the
            // returned names by index.
            SEID[] uniqueSeidList = uniqueSeids.ToArray();

            string[] uniqueNames = GetTargetHandler.GetSecurityHandler(
                uvcsServer).GetNamesFromSEIDs(uniqueSeidList);

            var result = new Dictionary<SEID, string>(uniqueSeidList.Length);

            // Pairs each SEID with the name at the same position, so the handler's result must
            // match the input array in length and order.
            for (int i = 0; i < uniqueSeidList.Length; i++)
            {
                result[uniqueSeidList[i]] = uniqueNames[i];
            }

            return result;
        }

        /// <summary>
        /// Returns true when there is more than one mount group, when the single group is not the
        /// root mount, or when any file conflict sits on a non-root mount. One root group with only
        /// root conflicts gives false.
        /// </summary>
        static bool ContainsXlinks(
            List<OutOfDateItemsByMount> outOfDateItemsByMount,
            List<GluonFileConflict> fileConflicts)
        {
            if(outOfDateItemsByMount.Count > 1)
                return true;

            if(outOfDateItemsByMount.Count > 0 && !outOfDateItemsByMount[0].Mount.IsRoot)
                return true;
            
            return fileConflicts.Any(conflict => !conflict.Mount.IsRoot);
        }

        /// <summary>
        /// Flattens the four diff lists into one response list, preallocated to their total count.
        /// </summary>
        static List<IncomingChangesResponse.Change> BuildChanges(
            OutOfDateItemsByMount outOfDateItems,
            string uvcsRootPath,
            string uvcsServer,
            string uvcsRepName,
            string uvcsRepIdStr,
            Dictionary<SEID, string> uvcsUserNameBySeid)
        {
            int changesCount =
                outOfDateItems.Added.Count +
                outOfDateItems.Changed.Count +
                outOfDateItems.Deleted.Count +
                outOfDateItems.Moved.Count;

            var result = new List<IncomingChangesResponse.Change>(changesCount);

            // Returns the empty, presized list without calling the helpers when there are no diffs
            // at all.
            if(changesCount == 0)
            {
                return result;
            }

            // Order in the result is changed, moved, deleted, then added; the existing note below
            // explains why added comes last.
            AddChangesFromDiffs(
                outOfDateItems.Changed,
                uvcsRootPath,
                uvcsServer,
                uvcsRepName,
                uvcsRepIdStr,
                uvcsUserNameBySeid,
                result);

            AddChangesFromDiffs(
                outOfDateItems.Moved,
                uvcsRootPath,
                uvcsServer,
                uvcsRepName,
                uvcsRepIdStr,
                uvcsUserNameBySeid,
                result);

            AddChangesFromDiffs(
                outOfDateItems.Deleted,
                uvcsRootPath,
                uvcsServer,
                uvcsRepName,
                uvcsRepIdStr,
                uvcsUserNameBySeid,
                result);

            // added files at last because a "delete, add" could happen to be a "move"
            AddChangesFromDiffs(
                outOfDateItems.Added,
                uvcsRootPath,
                uvcsServer,
                uvcsRepName,
                uvcsRepIdStr,
                uvcsUserNameBySeid,
                result);

            return result;
        }

        /// <summary>
        /// A name cache for cloud users is created once and shared across all conflicts, so each
        /// cloud owner is looked up at most once per response.
        /// </summary>
        static List<IncomingChangesResponse.FileConflict> BuildFilesConflicts(
            List<GluonFileConflict> fileConflicts,
            string organization,
            RepositoryInfo wkRepInfo,
            TreeNode wkTree,
            string uvcsRootPath,
            string uvcsServer,
            string uvcsRepName,
            string uvcsRepIdStr,
            Dictionary<SEID, string> uvcsUserNameBySeid,
            StringComparison pathComparison)
        {
            // Returns a fresh empty list early, so the repository id string and cache are not
            // built when there are no conflicts.
            if (fileConflicts.Count == 0)
            {
                return new List<IncomingChangesResponse.FileConflict>(0);
            }

            var result = new List<IncomingChangesResponse.FileConflict>(fileConflicts.Count);

            string wkRepIdStr = wkRepInfo.Id.ToString();
            var wkUserNameBySeidCache = new Dictionary<SEID, string>();

            foreach (GluonFileConflict conflict in fileConflicts)
            {
                result.Add(BuilFileConflict(
                    conflict,
                    organization,
                    wkRepInfo,
                    wkRepIdStr,
                    wkTree,
                    uvcsRootPath,
                    uvcsServer,
                    uvcsRepName,
                    uvcsRepIdStr,
                    uvcsUserNameBySeid,
                    wkUserNameBySeidCache,
                    pathComparison));
            }

            return result;
        }

        /// <summary>
        /// Each conflict pairs the UVCS source revision with the cloud workspace node at the same
        /// client path, built by joining the UVCS root path with the conflict's repository path.
        /// </summary>
        static IncomingChangesResponse.FileConflict BuilFileConflict(
            GluonFileConflict conflict,
            string organization,
            RepositoryInfo wkRepInfo,
            string wkRepIdStr,
            TreeNode wkTree,
            string uvcsRootPath,
            string uvcsServer,
            string uvcsRepName,
            string uvcsRepIdStr,
            Dictionary<SEID, string> uvcsUserNameBySeid,
            Dictionary<SEID, string> wkUserNameBySeidCache,
            StringComparison pathComparison)
        {
            var result = new IncomingChangesResponse.FileConflict();

            result.DataType = GetDataType.FromEnumRevisionType(conflict.Source.Type);

            result.Path = GetClientFullPath.Get(
                uvcsRootPath,
                conflict.CmPath);

            result.ContentOnUVCS = BuildUvcsContentInfoFromRevision(
                conflict.Source,
                uvcsServer,
                uvcsRepName,
                uvcsRepIdStr,
                uvcsUserNameBySeid);

            // The base revision is set after the revision-based builder, which leaves
            // BaseRevisionId unset; for conflicts it always comes from conflict.Base.
            result.ContentOnUVCS.BaseRevisionId = (int)conflict.Base.Id;

            result.ContentOnCloudWorkspace = BuildContentOnCloudWorkspace(
                result.Path,
                organization,
                wkRepInfo,
                wkRepIdStr,
                wkTree,
                wkUserNameBySeidCache,
                pathComparison);

            return result;
        }

        /// <summary>
        /// Finds the node for the client path in the cloud tree using the request's case rule and
        /// reports its revision data, resolving the owner name through the per-response cache.
        /// </summary>
        static IncomingChangesResponse.CloudWorkspaceContentInfo BuildContentOnCloudWorkspace(
            string path,
            string organization,
            RepositoryInfo wkRepInfo,
            string wkRepIdStr,
            TreeNode wkTree,
            Dictionary<SEID, string> wkUserNameBySeidCache,
            StringComparison pathComparison)
        {
            TreeNode node = FindNode.FindNodeForPath(
                path.AsSpan(),
                wkTree,
                pathComparison);

            // On a cache miss the name comes from the organization's user security and is stored,
            // so a later conflict with the same owner skips the lookup.
            if (!wkUserNameBySeidCache.TryGetValue(node.RevInfo.Owner, out string lastEditedBy))
            {
                lastEditedBy = SecurityManager.SecurityFactory.GetUser(organization).GetNameFromSeid(
                    node.RevInfo.Owner);

                wkUserNameBySeidCache[node.RevInfo.Owner] = lastEditedBy;
            }

            return new IncomingChangesResponse.CloudWorkspaceContentInfo()
            {
                WorkspaceGuid = wkRepInfo.GUID,
                WorkspaceRepositoryName = wkRepInfo.Name,
                WorkspaceRepositoryId = wkRepIdStr,
                ItemId = node.RevInfo.ItemId,
                RevisionId = (int)node.RevInfo.Id,
                RevisionGuid = node.RevInfo.GUID,
                Size = node.RevInfo.Size,
                UtcTimeStamp = node.RevInfo.UtcTimeStamp,
                LastEditedBy = lastEditedBy,
            };
        }

        /// <summary>
        /// Generic over Difference subtypes so each typed diff list can be passed without
        /// conversion; entries are appended in the list's own order.
        /// </summary>
        static void AddChangesFromDiffs<T>(
            List<T> diffs,
            string uvcsRootPath,
            string uvcsServer,
            string uvcsRepName,
            string uvcsRepIdStr,
            Dictionary<SEID, string> uvcsUserNameBySeid,
            List<IncomingChangesResponse.Change> changes) where T : Difference
        {
            foreach (T diff in diffs)
            {
                changes.Add(BuildChangeFromDiff(
                    diff,
                    uvcsRootPath,
                    uvcsServer,
                    uvcsRepName,
                    uvcsRepIdStr,
                    uvcsUserNameBySeid));
            }
        }

        /// <summary>
        /// SourcePath is filled only for moved diffs; for the other change types it stays unset.
        /// </summary>
        static IncomingChangesResponse.Change BuildChangeFromDiff(
            Difference diff,
            string uvcsRootPath,
            string uvcsServer,
            string uvcsRepName,
            string uvcsRepIdStr,
            Dictionary<SEID, string> uvcsUserNameBySeid)
        {
            var result = new IncomingChangesResponse.Change();

            result.ChangeType = GetChangeTypeFromDiffStatus(diff.Status);
            result.DataType = GetDataType.FromEnumRevisionType(diff.RevInfo.Type);
            result.Path = GetClientFullPath.Get(uvcsRootPath, diff.Path);
            result.ContentOnUVCS = BuildUvcsContentInfoFromDiff(
                diff,
                uvcsServer,
                uvcsRepName,
                uvcsRepIdStr,
                uvcsUserNameBySeid);

            if (diff is DiffMoved movedDiff)
            {
                result.SourcePath = GetClientFullPath.Get(uvcsRootPath, movedDiff.SrcPath);
            }

            return result;
        }

        /// <summary>
        /// Maps the four known diff statuses one to one; any other status throws
        /// NotSupportedException, which ends the request while the lock is still released by the
        /// finally block.
        /// </summary>
        static IncomingChangesResponse.Change.Type GetChangeTypeFromDiffStatus(
            Difference.DiffNodeStatus status)
        {
            return status switch
            {
                Difference.DiffNodeStatus.Added => IncomingChangesResponse.Change.Type.Added,
                Difference.DiffNodeStatus.Changed => IncomingChangesResponse.Change.Type.Changed,
                Difference.DiffNodeStatus.Deleted => IncomingChangesResponse.Change.Type.Deleted,
                Difference.DiffNodeStatus.Moved => IncomingChangesResponse.Change.Type.Moved,
                _ => throw new NotSupportedException($"Not supported diff status {status}"),
            };
        }

        /// <summary>
        /// BaseRevisionId is set only when content changed, and the protection pair only when
        /// protections changed; otherwise they keep their defaults.
        /// </summary>
        static IncomingChangesResponse.UvcsContentInfo BuildUvcsContentInfoFromDiff(
            Difference diff,
            string uvcsServer,
            string uvcsRepName,
            string uvcsRepIdStr,
            Dictionary<SEID, string> uvcsUserNameBySeid)
        {
            var result = BuildUvcsContentInfoFromRevision(
                diff.RevInfo,
                uvcsServer,
                uvcsRepName,
                uvcsRepIdStr,
                uvcsUserNameBySeid);

            if (diff.IsContentChanged)
            {
                result.BaseRevisionId = (int)diff.Base.Id;
            }

            if (diff.IsItemFSProtectionChanged)
            {
                result.FsProtection = diff.ItemFSProtection;
                result.BaseFsProtection = diff.BaseItemFSProtection;
            }

            return result;
        }

        /// <summary>
        /// LastEditedBy uses the indexer, so an owner that ResolveUvcsOwners did not add to the map
        /// throws KeyNotFoundException.
        /// </summary>
        static IncomingChangesResponse.UvcsContentInfo BuildUvcsContentInfoFromRevision(
            RevisionInfo revInfo,
            string uvcsServer,
            string uvcsRepName,
            string uvcsRepIdStr,
            Dictionary<SEID, string> uvcsUserNameBySeid)
        {
            return new IncomingChangesResponse.UvcsContentInfo()
            {
                Server = uvcsServer,
                RepositoryName = uvcsRepName,
                RepositoryId = uvcsRepIdStr,
                ItemId = revInfo.ItemId,
                RevisionId = (int)revInfo.Id,
                Size = revInfo.Size,
                UtcTimeStamp = revInfo.UtcTimeStamp,
                LastEditedBy = uvcsUserNameBySeid[revInfo.Owner],
            };
        }
    }
}
