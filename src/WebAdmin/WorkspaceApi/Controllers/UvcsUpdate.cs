/*
 * Updates a partial cloud workspace that is connected to a UVCS repository so that it matches the
 * head changeset of the connection's target. Update resolves the organization id and runs
 * UpdateWorkspace inside an authenticated call. UpdateWorkspace holds a workspace lock for the
 * whole operation. It loads the connection, the working tree and the local changes, then computes
 * the out-of-date items against the target head. It may narrow them to the requested items and
 * apply the local changes they involve before writing the update. Problems that do not stop the
 * update are gathered into one error list and returned as a 409 problem result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Update;
using Codice.CM.Common.Update.Partial;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using PlasticPipe.Server;
using Codice.Client.Common.EventTracking;
using Codice.Utils;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkspaceApi.Controllers.Models;
using WebAdmin.WorkspaceApi.Controllers.Models.Requests;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Status;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Update;

namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class UvcsUpdate
    {
        public static IActionResult Update(
            string organization,
            RepId cloudWkRepId,
            Models.Requests.UpdateRequest request,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // The organization id is resolved before the authenticated call runs, and the callback
            // captures it.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(organization, user, methodCall, () =>
            {
                return UpdateWorkspace(orgId, cloudWkRepId, request, user);
            });
        }

        static IActionResult UpdateWorkspace(
            uint orgId,
            RepId cloudWkRepId,
            Models.Requests.UpdateRequest request,
            SEID user)
        {
            // The token identifies the locks taken by this request. It is passed to the apply and
            // update steps so they act under the same lock, and the finally block releases them on
            // every exit path, including early returns and exceptions.
            Guid lockToken = Guid.NewGuid();
            LockCloudWorkspace.Lock(orgId, cloudWkRepId, lockToken);
            try
            {
                List<WorkspaceUvcsConnectionMetadata> uvcsConnections =
                    GetWorkspaceUvcsConnectionMetadatas.Get(orgId, cloudWkRepId, user);

                // When the check fails, its ObjectResult is returned as it stands. Otherwise the
                // first connection in the list is used as the workspace connection from here on.
                if (!CheckUvcsConnection.TryEnsureRequiredValidConnection(uvcsConnections, out ObjectResult error))
                    return error;

                WorkspaceUvcsConnectionMetadata wkConnection = uvcsConnections[0];

                // Standard workspaces are rejected, so only partial workspaces go on to the
                // update.
                if (wkConnection.Metadata.WorkspaceType == Codice.CM.Common.Workspaces.UvcsConnectionWorkspaceType.Standard)
                {
                    return BuildProblemResult.FromBadRequestMessage("The update is supported only on partial workspaces");
                }

                BranchInfo mainBranchInfo = GetMainBranch.FromRep(orgId, cloudWkRepId, user);

                // The tree of the main branch head changeset is the base both for the local change
                // search and for the final TryUpdate call.
                TreeNode workspaceTree = GetWorkingTree.FromChangesetId(
                    orgId, cloudWkRepId, mainBranchInfo.Changeset, user);

                // IgnoreCase chooses both the comparer used for sets and dictionaries and the
                // comparison used for prefix checks, so the two always agree.
                StringComparer pathComparer = request.IgnoreCase ?
                    StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

                StringComparison pathComparison = request.IgnoreCase ?
                    StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

                // Only locally deleted and changed items are searched. The count of the resulting
                // list decides below whether local changes are applied and whether the connection
                // is re-read.
                List<ChangeInfo> localChanges = SearchChanges.Search(
                    orgId, cloudWkRepId, workspaceTree,
                    BuildUvcsConnectionsIndex.ByPath(uvcsConnections, pathComparer),
                    request.IgnoreCase, ChangeTypes.LocallyDeleted | ChangeTypes.Changed,
                    SearchChanges.DefaultLoadFilterRules, user);

                // This can be null. Later code treats a null branch as a workspace that cannot
                // take pending changes and passes -1 as its id.
                BranchInfo checkoutBranch = GetCheckoutBranch.FromUvcsConnection(
                    wkConnection.Metadata.Server,
                    wkConnection.Metadata.RepositoryId,
                    wkConnection.Metadata.TargetId,
                    wkConnection.Metadata.TargetType);

                // The head changeset of the target is cast to int, and that id becomes the
                // changeset the workspace is updated to.
                int updatedToChangesetId = (int) GetUvcsTargetHeadChangeset.Get(
                    wkConnection.Metadata.Server,
                    wkConnection.Metadata.RepositoryId,
                    wkConnection.Metadata.TargetType,
                    wkConnection.Metadata.TargetId).ChangesetId;

                TreeNode uvcsTree = GetUvcsTree.FromChangesetId(
                    wkConnection.Metadata.Server, wkConnection.Metadata.RepositoryId, updatedToChangesetId);

                bool bFullUpdate = IsFullUpdate(request.Items);

                // There is no cache for a full update. Otherwise it is built from the requested
                // items, the conflict paths and the recursive flag, resolved against the UVCS
                // tree.
                SelectedItemsCache selectedItemsCache = bFullUpdate ? null : BuildSelectedItemsCache.Build(
                    request.Items,
                    request.FileConflicts?.Select(f => f.Path),
                    request.Recursive,
                    wkConnection.Path,
                    wkConnection.Metadata.WorkspaceTree,
                    uvcsTree,
                    pathComparison);

                // nothing to update or everything selected is already up to date
                if (selectedItemsCache != null && selectedItemsCache.IsEmpty())
                    return new OkResult();

                if (localChanges.Count > 0)
                {
                    // Local changes are applied before the out-of-date calculation so that it sees
                    // them. Without a checkout branch, the main branch of the UVCS repository is
                    // used instead.
                    ApplyLocalChanges.ApplyInMemory(
                        orgId,
                        cloudWkRepId,
                        localChanges,
                        wkConnection,
                        checkoutBranch ?? GetTargetHandler
                        .GetBranchHandler(wkConnection.Metadata.Server)
                        .GetMainBranch(wkConnection.Metadata.RepositoryId),
                        pathComparison,
                        user);
                }

                OutOfDateCalculator.InvolvedChangedItems involvedChangedItems;
                List<ErrorMessage> calculateItemsErrors;
                OutOfDateItems outOfDateItems = CalculateOutOfDateItems.Calculate(
                    wkConnection,
                    uvcsTree,
                    selectedItemsCache,
                    request.IgnoreCase,
                    out involvedChangedItems,
                    out calculateItemsErrors);

                // When nothing is out of date and no errors were raised, the request succeeds
                // without changes.
                if (!outOfDateItems.HasOutOfDateItems() && calculateItemsErrors.Count == 0)
                    return new OkResult();

                if (selectedItemsCache != null)
                {
                    // The update stays full only when the filter returns false and no errors
                    // remain. Otherwise the involved changes and the errors are narrowed to the
                    // selection.
                    bFullUpdate = !PartialUpdateFilter.FilterSelectedOutOfDateItems(
                        wkConnection.Path, outOfDateItems, selectedItemsCache,
                        true, calculateItemsErrors, pathComparer)
                        && calculateItemsErrors.Count == 0;

                    if (!bFullUpdate)
                    {
                        involvedChangedItems = involvedChangedItems.GetForSelectedItems(selectedItemsCache);
                        calculateItemsErrors = GetErrorMessageForSelectedItems(
                            calculateItemsErrors, request.Items, request.FileConflicts, request.Recursive,
                            pathComparer, pathComparison);
                    }
                }

                // nothing left to update after the filtering
                if (!outOfDateItems.HasOutOfDateItems())
                {
                    // After filtering, leftover errors become a 409 problem result; with no errors
                    // the result is 200.
                    return calculateItemsErrors.Count > 0 ?
                        BuildProblemResult.BuildFromProblemDetails(BuildProblemDetailsFromErrorMessages(calculateItemsErrors)) :
                        new OkResult();
                }

                if (localChanges.Count > 0)
                {
                    // After local changes were applied, the connection metadata is read again from
                    // the cloud workspace handler, so later steps do not use the copy read at the
                    // start.
                    WorkspaceUvcsConnectionMetadata newConnection = new WorkspaceUvcsConnectionMetadata(
                        wkConnection.Id,
                        wkConnection.Path,
                        GetCloudWorkspaceHandler().GetUvcsConnectionMetadata(
                            orgId,
                            cloudWkRepId,
                            wkConnection.Id,
                            user,
                            CmEnvironment.MachineName));

                    wkConnection = newConnection;
                }

                if (involvedChangedItems.Count() > 0)
                {
                    // Pending changes that touch incoming items need a checkout branch to be
                    // applied.
                    if (checkoutBranch == null)
                    {
                        return BuildProblemResult.FromBadRequestMessage(
                            "A workspace loading a label or a shelve cannot be updated with pending changes");
                    }

                    // The shared lock token and error list are passed through, so this step works
                    // under the same lock and can add to the same errors.
                    ApplyInvolvedLocalChanges.ApplySkippingFailedCheckouts(
                        orgId,
                        cloudWkRepId,
                        involvedChangedItems,
                        localChanges,
                        wkConnection,
                        checkoutBranch,
                        pathComparison,
                        user,
                        lockToken,
                        outOfDateItems,
                        calculateItemsErrors);
                }

                List<OutOfDateItemsByMount> outOfDateItemsByMount = outOfDateItems.GetOutOfDateItemsByMountList(pathComparer);
                List<GluonFileConflict> fileConflicts = outOfDateItems.GetFileConflicts();

                // Only items on the root mount are supported, and anything on other mounts ends
                // the request here.
                if (ContainsXlinks(outOfDateItemsByMount, fileConflicts))
                {
                    return BuildProblemResult.FromNotSupportedErrorMessage(
                        "Xlinks are not supported on cloud workspaces yet");
                }

                List<GluonFileConflictWithResolution> fileConflictsWithResolution = GetFileConflictsWithResolution(
                    wkConnection.Path, fileConflicts, request.FileConflicts, pathComparer);

                // A full update stays full only when there are no errors and every conflict
                // received a resolution. For example, with 3 conflicts and 2 resolutions, the
                // update becomes partial.
                if (bFullUpdate)
                {
                    bFullUpdate = calculateItemsErrors.Count == 0
                        && fileConflicts.Count == fileConflictsWithResolution.Count;
                }

                // Only the first mount's items are passed, or an empty set when there are none.
                // ContainsXlinks has already rejected more than one mount or a non-root mount. A
                // false result means the workspace changed during the operation.
                if (!UpdateOutOfDateItems.TryUpdate(
                    orgId,
                    cloudWkRepId,
                    mainBranchInfo,
                    workspaceTree,
                    outOfDateItemsByMount.Count == 0 ? new OutOfDateItemsByMount() : outOfDateItemsByMount[0],
                    fileConflictsWithResolution,
                    updatedToChangesetId,
                    bFullUpdate,
                    wkConnection,
                    checkoutBranch == null ? -1 : checkoutBranch.Id,
                    pathComparison,
                    user,
                    lockToken,
                    calculateItemsErrors))
                {
                    return BuildProblemResult.FromBadRequestMessage(
                        "The update operation cannot be completed because the cloud workspace has been modified since the operation began. Please retry the update operation to take into account the new changes.");
                }

                // The update may have succeeded while some items were skipped, so the collected
                // errors still produce a 409 response.
                return calculateItemsErrors.Count > 0 ?
                    BuildProblemResult.BuildFromProblemDetails(BuildProblemDetailsFromErrorMessages(calculateItemsErrors)) :
                    new OkResult();
            }
            finally
            {
                LockCloudWorkspace.ReleaseLocks(lockToken);
            }
        }

        /// <summary>
        /// Keeps the errors whose path equals a requested item or conflict path. With recursion on,
        /// it also keeps errors below a requested item. For item "/src", error "/src/a.c" is kept
        /// because index 4 is '/', but "/srcx/a" is dropped because index 4 is 'x'.
        /// </summary>
        static List<ErrorMessage> GetErrorMessageForSelectedItems(
            List<ErrorMessage> errorMessages,
            List<string> items,
            List<UpdateRequest.FileConflict> fileConflicts,
            bool bRecursive,
            IEqualityComparer<string> pathComparer,
            StringComparison pathComparison)
        {
            // An empty input returns the same list instance.
            if (errorMessages.Count == 0)
                return errorMessages;

            var paths = new HashSet<string>(items, pathComparer);
            fileConflicts?.ForEach(f => paths.Add(f.Path));

            var result = new List<ErrorMessage>();
            foreach (ErrorMessage error in errorMessages)
            {
                if (paths.Contains(error.Path))
                {
                    result.Add(error);
                    continue;
                }

                if (!bRecursive)
                    continue;

                bool bUnderSelectedTree = items.Any(
                    p => error.Path.Length > p.Length
                         && error.Path[p.Length] == '/'
                         && error.Path.StartsWith(p, pathComparison));

                if (bUnderSelectedTree)
                    result.Add(error);
            }
            return result;
        }

        /// <summary>
        /// Returns true when there is more than one mount, when the only mount is not the root, or
        /// when any file conflict sits on a non-root mount.
        /// </summary>
        static bool ContainsXlinks(
            List<OutOfDateItemsByMount> outOfDateItemsByMount,
            List<GluonFileConflict> fileConflicts)
        {
            if (outOfDateItemsByMount.Count > 1)
                return true;

            if (outOfDateItemsByMount.Count > 0 && !outOfDateItemsByMount[0].Mount.IsRoot)
                return true;

            return fileConflicts.Any(conflict => !conflict.Mount.IsRoot);
        }

        /// <summary>
        /// A null or empty list, or one containing "/", means the whole workspace is updated. The
        /// "/" check uses exact, case-sensitive equality.
        /// </summary>
        static bool IsFullUpdate(List<string> requestedItems)
        {
            if ((requestedItems == null) || (requestedItems.Count == 0))
                return true;

            if (requestedItems.Contains("/"))
                return true;

            return false;
        }

        /// <summary>
        /// Requested resolutions are keyed by their path relative to the UVCS root, and only
        /// conflicts with a matching resolution are returned. ToDictionary throws when two
        /// requested paths map to the same key under the comparer.
        /// </summary>
        static List<GluonFileConflictWithResolution> GetFileConflictsWithResolution(
            string uvcsRootPath,
            List<GluonFileConflict> fileConflicts,
            List<UpdateRequest.FileConflict> requestedResolutions,
            IEqualityComparer<string> pathComparer)
        {
            if ((requestedResolutions == null) || (requestedResolutions.Count == 0))
                return new List<GluonFileConflictWithResolution>(0);

            var resolutions = requestedResolutions.ToDictionary(
                f => GetUvcsPathFromFullPath.AsString(f.Path, uvcsRootPath),
                f => f.Resolution.Value,
                pathComparer);

            List<GluonFileConflictWithResolution> result =
                new List<GluonFileConflictWithResolution>(resolutions.Count);
            foreach (GluonFileConflict currentFileConflict in fileConflicts)
            {
                // ContainsXlinks has already stopped the request in this case, so reaching this
                // throw means a non-root conflict slipped past that check.
                if (!currentFileConflict.Mount.IsRoot)
                    throw new NotSupportedException("Xlinks are not supported on cloud workspaces yet");

                UpdateRequest.FileConflict.ResolutionType resolutionType;
                if (resolutions.TryGetValue(currentFileConflict.CmPath, out resolutionType))
                    result.Add(new GluonFileConflictWithResolution(currentFileConflict, ConvertResolutionType(resolutionType)));
            }
            return result;
        }

        /// <summary>
        /// Only KeepSource and KeepDestination are mapped, and any other value throws.
        /// </summary>
        static GluonFileConflictWithResolution.ResolutionType ConvertResolutionType(
            UpdateRequest.FileConflict.ResolutionType resolution)
        {
            switch (resolution)
            {
                case UpdateRequest.FileConflict.ResolutionType.KeepSource:
                    return GluonFileConflictWithResolution.ResolutionType.KeepSource;
                case UpdateRequest.FileConflict.ResolutionType.KeepDestination:
                    return GluonFileConflictWithResolution.ResolutionType.KeepDestination;                
            }
            throw new NotSupportedException($"Unsupported resolution type {resolution}");
        }

        /// <summary>
        /// The conflicts extension carries the error messages as models, so clients can see which
        /// items were not applied.
        /// </summary>
        static ProblemDetails BuildProblemDetailsFromErrorMessages(List<ErrorMessage> errorMessages)
        {
            ProblemDetails problem = new ProblemDetails
            {
                Status = StatusCodes.Status409Conflict,
                Title = "Some incoming changes cannot be applied",
                Detail = "Some incoming changes are in conflict with the workspace pending changes and cannot be applied",
            };
            problem.Extensions["conflicts"] = BuildErrorMessageModelList.FromErrorMessages(errorMessages);
            return problem;
        }

        /// <summary>
        /// The handler is looked up by name in the service registry and cast, and the cast throws
        /// if the service has another type.
        /// </summary>
        static IServerCloudWorkspaceHandler GetCloudWorkspaceHandler()
        {
            return (IServerCloudWorkspaceHandler)ServiceGarage.Get().FindExternalService(
                "CloudWorkspaceHandler");
        }
    }
}
