/*
 * Serves the HTTP endpoints that save, move and delete files and directories in a workbench
 * repository, creating a changeset whenever something is written. Each action runs the same
 * sequence: default the organization, authenticate, validate and normalize the request paths in
 * place, resolve the workbench repository, then resolve a baseline before handing the write to the
 * operation class. The baseline is the target branch's current head, and an explicit changeset is
 * accepted only if it is that head. Validation runs before any repository lookup, so malformed
 * input gets a 400 without touching storage. Failures become problem results: 401, 400, 404 for a
 * missing workbench, branch or changeset, 422 for a stale baseline, and 409 for the write
 * conflicts that Save and Delete catch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Codice.CM.Common;
using Codice.CM.Server;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Requests;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;
using WebAdmin.WorkspaceApi.Controllers;
using WebAdmin.WorkspaceApi.Controllers.Models.Requests;

namespace WebAdmin.WorkbenchApi.Controllers
{
    /// <summary>
    /// Manages files and folders in workbenches.
    /// </summary>
    [ApiController]
    [Area("WorkbenchApi")]
    [Route("api/v1/workbenches/{workbenchGuid:guid}/items")]
    [Route("api/v1/organizations/{organizationName}/projects/{projectGuid:guid}/workbenches/{workbenchGuid:guid}/items")]
    [AreWorkbenchesEnabledSettingFilter]
    [InternalApi]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public class WorkbenchItemsController : ControllerBase
    {
        /// <summary>
        /// Receives the authenticator that every action calls once per request.
        /// </summary>
        public WorkbenchItemsController(
            IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Incrementally saves changes in the workbench working directory as a new changeset.
        /// </summary>
        /// <response code="200">The changes were applied and a new changeset was created.</response>
        /// <response code="204">The action finished successfully but no changes were made, so no changesets were created.</response>
        /// <response code="400">The request contains bad arguments.</response>
        /// <response code="404">Couldn't find the workbench, branch or changeset.</response>
        /// <response code="409">One or more paths is already in use, or the branch head moved while the save was being applied.</response>
        /// <response code="422">The changeset is not the head of the branch.</response>
        [HttpPost]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(SaveWorkbenchItemsResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status409Conflict)]
        [ProducesResponseType(StatusCodes.Status422UnprocessableEntity)]
        public IActionResult Save(
            string organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            [FromBody] SaveWorkbenchItemsRequest saveRequest = null)
        {
            // Authentication and all later steps run inside the try, so an unexpected exception
            // becomes a problem result from BuildProblemResult.FromException rather than leaving
            // the action.
            try
            {
                // The route without an organization segment binds organizationName to null. It is
                // replaced with the empty string for authentication, lookup and tracking.
                organizationName ??= string.Empty;

                // This method call context comes from the HttpContext and is passed to
                // authentication and to every later server call.
                PlasticMethodCall methodCall
                    = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
                SEID user = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    methodCall);

                // A null SEID means authentication failed, and the action answers 401 before
                // looking at the body.
                if (user == null)
                {
                    return Unauthorized();
                }

                // The body parameter is optional, so an absent body arrives here as null and is
                // answered with 400.
                if (saveRequest == null)
                {
                    return BuildProblemResult.FromBadRequestMessage("Missing save request");
                }

                // Validation rewrites every path in saveRequest to its normalized form, so all
                // later steps see normalized paths. On false the request is discarded, even if
                // some entries were already rewritten.
                if (!ValidateSaveRequestNormalizePaths(saveRequest, out string errorMessage))
                {
                    return BuildProblemResult.FromBadRequestMessage(errorMessage);
                }

                // Maps the workbench GUID, scoped by organization and optional project, to a
                // repository id. RepId.Invalid means no workbench was found and becomes a 404.
                RepId workbenchRepId = GetWorkbenchRepId.Get(
                    organizationName, projectGuid, workbenchGuid, user, methodCall);

                if (workbenchRepId.Equals(RepId.Invalid))
                {
                    return WorkbenchNotFoundResult.Build(workbenchGuid);
                }

                // Usage is recorded only after authentication, validation and the workbench lookup
                // have passed.
                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    user,
                    "save workbench items",
                    string.Empty);

                // Fixes the branch and changeset the save is applied on. On failure, baselineError
                // already holds the 400, 404 or 422 result to return.
                if (!TryResolveBaseline(
                        organizationName,
                        workbenchRepId,
                        saveRequest.BranchGuid,
                        saveRequest.ChangesetGuid,
                        user,
                        methodCall,
                        out Baseline baseline,
                        out IActionResult baselineError))
                {
                    return baselineError;
                }

                // Null Files or Dirs lists are replaced with empty lists, because validation
                // accepts a request that carries only one of them. The resolved baseline ids are
                // what the write is applied against.
                SaveWorkbenchItemsResponse response = SaveWorkbenchItems.Save(
                    organizationName,
                    workbenchRepId,
                    baseline.BranchId,
                    baseline.ChangesetId,
                    saveRequest.Files ?? new List<SaveWorkbenchItemsRequest.File>(0),
                    saveRequest.Dirs ?? new List<string>(0),
                    saveRequest.IgnoreCase,
                    user,
                    methodCall);

                // A null response means nothing changed and no changeset was created. That outcome
                // is reported as 204 rather than 200.
                if (response == null)
                {
                    return NoContent();
                }

                return Ok(response);
            }
            catch (CmMergeNeededException)
            {
                // The branch head moved after the baseline was resolved. This becomes a 409 of
                // type BASELINE_CHANGED, so a client can tell it apart from a path conflict and
                // retry against the new head.
                return BuildProblemResult.BuildFromProblemDetails(new ProblemDetails
                {
                    Status = StatusCodes.Status409Conflict,
                    Title = "Baseline changed",
                    Detail = "The workbench head moved while the save was being applied; retry against the current head.",
                    Type = "BASELINE_CHANGED"
                });
            }
            catch (CmException ex) when (
                ex.KeyMessage == "FILE_ALREADY_EXISTS"
                || ex.KeyMessage == "DIRECTORY_ALREADY_EXISTS")
            {
                // Only the two path-collision keys become a 409 here, using the server's key
                // message as the problem type. Any other CmException falls through to the generic
                // handler below.
                return BuildProblemResult.BuildFromProblemDetails(new ProblemDetails
                {
                    Status = StatusCodes.Status409Conflict,
                    Title = "Path already in use",
                    Detail = ex.Message,
                    Type = ex.KeyMessage
                });
            }
            catch (Exception ex)
            {
                // Any other failure is mapped by BuildProblemResult. The specific catches must
                // stay above this one, since the language rejects a catch placed after a more
                // general one.
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Moves files or directories.
        /// </summary>
        /// <response code="200">The items were successfully moved and a changeset was created.</response>
        /// <response code="400">The request contains bad arguments.</response>
        /// <response code="404">Couldn't find the workbench, branch or changeset.</response>
        /// <response code="422">The changeset is not the head of the branch.</response>
        [HttpPatch("move")]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(MoveResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status422UnprocessableEntity)]
        public IActionResult Move(
            string organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            [FromBody] MoveWorkbenchItemsRequest moveRequest = null)
        {
            try
            {
                // Same organization defaulting and authentication sequence as Save.
                organizationName ??= string.Empty;

                PlasticMethodCall methodCall
                    = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
                SEID user = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    methodCall);

                if (user == null)
                {
                    return Unauthorized();
                }

                if (moveRequest == null)
                {
                    return BuildProblemResult.FromBadRequestMessage("Missing move request");
                }

                // Besides checking both paths of every item, this replaces SourcePath and
                // DestinationPath with their normalized forms before MoveItems receives them.
                if (!ValidateMoveRequestNormalizePaths(moveRequest, out string errorMessage))
                {
                    return BuildProblemResult.FromBadRequestMessage(errorMessage);
                }

                RepId workbenchRepId = GetWorkbenchRepId.Get(
                    organizationName, projectGuid, workbenchGuid, user, methodCall);

                if (workbenchRepId.Equals(RepId.Invalid))
                {
                    return WorkbenchNotFoundResult.Build(workbenchGuid);
                }

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    user,
                    "move workbench items",
                    string.Empty);

                // Move follows the same baseline rules as Save. An omitted branch means the main
                // branch, and an explicit changeset must be that branch's current head or the
                // result is 422.
                if (!TryResolveBaseline(
                        organizationName,
                        workbenchRepId,
                        moveRequest.BranchGuid,
                        moveRequest.ChangesetGuid,
                        user,
                        methodCall,
                        out Baseline baseline,
                        out IActionResult baselineError))
                {
                    return baselineError;
                }

                // The GUID of the changeset created by the move is the whole response body.
                Guid createdChangesetGuid = MoveItems.MoveOnWorkbench(
                    organizationName,
                    workbenchRepId,
                    baseline.BranchId,
                    baseline.ChangesetId,
                    moveRequest.Items,
                    moveRequest.IgnoreCase,
                    user,
                    methodCall);

                return Ok(new MoveResponse
                {
                    CreatedChangesetGuid = createdChangesetGuid
                });
            }
            catch (Exception ex)
            {
                // All failures during the move go through this generic mapping, because Move has
                // no dedicated 409 handlers.
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Deletes files or directories.
        /// </summary>
        /// <response code="200">The requested nodes were deleted.</response>
        /// <response code="400">The request contains bad arguments.</response>
        /// <response code="404">Couldn't find the workbench, branch or changeset.</response>
        /// <response code="409">The branch head moved while the delete was being applied.</response>
        /// <response code="422">The changeset is not the head of the branch.</response>
        [HttpDelete]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(DeleteWorkbenchItemsResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status409Conflict)]
        [ProducesResponseType(StatusCodes.Status422UnprocessableEntity)]
        public IActionResult Delete(
            string organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            [FromBody] DeleteWorkbenchItemsRequest request = null)
        {
            try
            {
                organizationName ??= string.Empty;

                PlasticMethodCall methodCall
                    = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
                SEID user = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    methodCall);

                if (user == null)
                {
                    return Unauthorized();
                }

                // A null body, a null Items list and an empty list are all rejected with the same
                // message.
                if (request?.Items == null || request.Items.Count == 0)
                {
                    return BuildProblemResult.FromBadRequestMessage("No items were specified in the request");
                }

                // Paths are validated and replaced by index, because the list holds strings. The
                // first invalid path ends the action with its own error.
                for (int i = 0; i < request.Items.Count; i++)
                {
                    if (!ValidateItemPath.TryValidateWriteTarget(
                            request.Items[i],
                            out string normalizedPath,
                            out string pathError))
                    {
                        return BuildProblemResult.FromBadRequestMessage(pathError);
                    }

                    request.Items[i] = normalizedPath;
                }

                RepId workbenchRepId = GetWorkbenchRepId.Get(
                    organizationName, projectGuid, workbenchGuid, user, methodCall);

                if (workbenchRepId.Equals(RepId.Invalid))
                {
                    return WorkbenchNotFoundResult.Build(workbenchGuid);
                }

                // Here the baseline is resolved before usage is tracked, so a delete rejected for
                // an unknown or stale baseline is not recorded.
                if (!TryResolveBaseline(
                        organizationName,
                        workbenchRepId,
                        request.BranchGuid,
                        request.ChangesetGuid,
                        user,
                        methodCall,
                        out Baseline baseline,
                        out IActionResult baselineError))
                {
                    return baselineError;
                }

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    user,
                    "delete workbench items",
                    string.Empty);

                // Deletes the normalized paths on top of the resolved baseline and returns the
                // GUID of the new changeset.
                Guid createdChangesetGuid = DeleteItem.DeleteOnWorkbench(
                    organizationName,
                    workbenchRepId,
                    baseline.BranchId,
                    baseline.ChangesetId,
                    request.Items,
                    request.IgnoreCase,
                    user,
                    methodCall);

                return Ok(new DeleteWorkbenchItemsResponse
                {
                    CreatedChangesetGuid = createdChangesetGuid
                });
            }
            catch (CmMergeNeededException)
            {
                // The same BASELINE_CHANGED mapping as in Save, here for a head that moved during
                // the delete.
                return BuildProblemResult.BuildFromProblemDetails(new ProblemDetails
                {
                    Status = StatusCodes.Status409Conflict,
                    Title = "Baseline changed",
                    Detail = "The workbench head moved while the delete was being applied; retry against the current head.",
                    Type = "BASELINE_CHANGED"
                });
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Checks that the request names at least one file or directory and validates every path
        /// with ValidateItemPath.TryValidateWriteTarget. It rejects repeated paths and writes the
        /// normalized paths back into the request. Files and directories share one set of seen
        /// paths, so a file and a directory with the same normalized path count as a repeat. On
        /// failure, errorMessage is set and earlier entries may already be normalized.
        /// </summary>
        static bool ValidateSaveRequestNormalizePaths(
            SaveWorkbenchItemsRequest saveRequest,
            [NotNullWhen(returnValue: false)] out string errorMessage)
        {
            // Null and empty lists both count as absent, and the request fails only when both are
            // absent.
            bool bHasFiles = saveRequest.Files != null && saveRequest.Files.Count > 0;
            bool bHasDirs = saveRequest.Dirs != null && saveRequest.Dirs.Count > 0;

            if (!bHasFiles && !bHasDirs)
            {
                errorMessage = "No items were specified in the request";
                return false;
            }

            // Repeats are judged on normalized paths with the comparer chosen by IgnoreCase. If
            // normalization yields 'docs/a.txt' and 'Docs/A.txt', the second is rejected with
            // IgnoreCase true and kept with it false.
            HashSet<string> requestItemPaths = new HashSet<string>(
                saveRequest.IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

            if (saveRequest.Files != null)
            {
                foreach (SaveWorkbenchItemsRequest.File file in saveRequest.Files)
                {
                    // A null entry in Files is rejected explicitly, since its Path cannot be read.
                    if (file == null)
                    {
                        errorMessage = "File cannot be null";
                        return false;
                    }

                    // TryValidateWriteTarget fills errorMessage directly, so its message is
                    // returned unchanged.
                    if (!ValidateItemPath.TryValidateWriteTarget(
                            file.Path,
                            out string normalizedPath,
                            out errorMessage))
                    {
                        return false;
                    }

                    // HashSet.Add returns false when an equal path was already added, which marks
                    // the repeat.
                    if (!requestItemPaths.Add(normalizedPath))
                    {
                        errorMessage = $"Path '{normalizedPath}' is repeated in the request";
                        return false;
                    }

                    // The element is changed in place, so the Files list later passed to
                    // SaveWorkbenchItems carries normalized paths.
                    file.Path = normalizedPath;
                }
            }

            if (saveRequest.Dirs != null)
            {
                // Dirs is walked by index because its entries are strings and can only be replaced
                // through the list indexer.
                for (int i = 0; i < saveRequest.Dirs.Count; i++)
                {
                    string dir = saveRequest.Dirs[i];

                    if (!ValidateItemPath.TryValidateWriteTarget(
                            dir,
                            out string normalizedPath,
                            out errorMessage))
                    {
                        return false;
                    }

                    if (!requestItemPaths.Add(normalizedPath))
                    {
                        errorMessage = $"Path '{normalizedPath}' is repeated in the request";
                        return false;
                    }

                    saveRequest.Dirs[i] = normalizedPath;
                }
            }

            // errorMessage is null exactly when the method returns true, as the NotNullWhen
            // attribute declares.
            errorMessage = null;
            return true;
        }

        /// <summary>
        /// Validates each moved item in order: both paths must be present and be valid write
        /// targets, and the destination must not lie inside the source. Normalized paths replace
        /// the originals on the item itself. The first failing item ends the method with a message
        /// naming the offending path.
        /// </summary>
        static bool ValidateMoveRequestNormalizePaths(
            MoveWorkbenchItemsRequest moveRequest,
            [NotNullWhen(returnValue: false)] out string errorMessage)
        {
            if (moveRequest.Items == null || moveRequest.Items.Count == 0)
            {
                errorMessage = "No items were specified in the request";
                return false;
            }

            foreach (MovedPathItem movedPathItem in moveRequest.Items)
            {
                if (movedPathItem == null)
                {
                    errorMessage = "Item cannot be null";
                    return false;
                }

                // Missing paths are reported before validation so the message can say which of
                // srcPath and dstPath is absent, quoting the other when it exists.
                if (string.IsNullOrEmpty(movedPathItem.SourcePath))
                {
                    errorMessage = string.IsNullOrEmpty(movedPathItem.DestinationPath)
                        ? "Missing srcPath and dstPath for item"
                        : $"Missing srcPath for dstPath '{movedPathItem.DestinationPath}'";

                    return false;
                }

                if (string.IsNullOrEmpty(movedPathItem.DestinationPath))
                {
                    errorMessage = $"Missing dstPath for srcPath '{movedPathItem.SourcePath}'";
                    return false;
                }

                // Path errors are prefixed with the field name so the caller knows which side
                // failed.
                if (!ValidateItemPath.TryValidateWriteTarget(
                        movedPathItem.SourcePath,
                        out string normalizedSourcePath,
                        out string sourcePathError))
                {
                    errorMessage = $"Invalid srcPath: {sourcePathError}";
                    return false;
                }

                if (!ValidateItemPath.TryValidateWriteTarget(
                        movedPathItem.DestinationPath,
                        out string normalizedDestinationPath,
                        out string destinationPathError))
                {
                    errorMessage = $"Invalid dstPath: {destinationPathError}";
                    return false;
                }

                // The normalized paths are stored before the containment check, so that check
                // compares the same forms MoveItems will receive.
                movedPathItem.SourcePath = normalizedSourcePath;
                movedPathItem.DestinationPath = normalizedDestinationPath;

                // The containment comparison honours the request's IgnoreCase flag.
                if (ValidateItemPath.IsDestinationInsideSource(
                        movedPathItem.SourcePath,
                        movedPathItem.DestinationPath,
                        moveRequest.IgnoreCase))
                {
                    errorMessage = $"Item '{movedPathItem.SourcePath}' cannot be moved inside itself " +
                        $"'{movedPathItem.DestinationPath}'";

                    return false;
                }
            }

            errorMessage = null;
            return true;
        }

        /// <summary>
        /// Turns the optional branch and changeset GUIDs into the internal ids an operation is
        /// applied on. An omitted branch means the main branch, and an omitted changeset means that
        /// branch's head. An explicit changeset is accepted only when it is the branch's current
        /// head. Each failure sets error to a ready result: 400 for an empty GUID, 404 for an
        /// unknown branch or changeset, 422 for a changeset that is not the head.
        /// </summary>
        static bool TryResolveBaseline(
            string organization,
            RepId workbenchRepId,
            Guid? branchGuid,
            Guid? changesetGuid,
            SEID user,
            PlasticMethodCall methodCall,
            out Baseline baseline,
            [NotNullWhen(returnValue: false)] out IActionResult error)
        {
            // Both out values are set first so every return leaves them assigned, and baseline
            // stays default on failure.
            baseline = default;
            error = null;

            // An explicitly sent empty GUID is rejected instead of being treated like an omitted
            // value.
            if (branchGuid.HasValue && branchGuid.Value == Guid.Empty)
            {
                error = BuildProblemResult.FromBadRequestMessage(
                    "Branch GUID must not be empty; omit it to target the main branch.");
                return false;
            }

            // An omitted branch falls back to the fixed main-branch GUID.
            Guid resolvedBranchGuid = branchGuid ?? InternalGuids.MainBranch;
            BranchInfo branchInfo = ObjectFinder.FindBranch(
                organization, workbenchRepId, resolvedBranchGuid, user, methodCall);

            // The branch is looked up before the changeset GUID is checked. So a request with an
            // unknown branch and an empty changeset GUID gets 404, not 400.
            if (branchInfo == null)
            {
                error = BuildProblemResult.FromNotFoundMessage($"Branch '{resolvedBranchGuid}' doesn't exist.");
                return false;
            }

            if (changesetGuid.HasValue && changesetGuid.Value == Guid.Empty)
            {
                error = BuildProblemResult.FromBadRequestMessage(
                    "Changeset GUID must not be empty; omit it to target the branch head.");
                return false;
            }

            if (!changesetGuid.HasValue)
            {
                // With no changeset given, the branch's current head changeset becomes the
                // baseline.
                baseline = new Baseline(branchInfo.BranchId, branchInfo.Changeset);
                return true;
            }

            // The changeset GUID is looked up in the workbench repository as a whole, and its
            // relation to the branch is decided only by the id comparison below.
            ChangesetInfo changesetInfo = ObjectFinder.FindChangeset(
                organization, workbenchRepId, changesetGuid.Value, user, methodCall);

            if (changesetInfo == null)
            {
                error = BuildProblemResult.FromNotFoundMessage($"Changeset '{changesetGuid.Value}' doesn't exist.");
                return false;
            }

            // Only the branch head is accepted. If the branch head is changeset id 57, a GUID
            // resolving to 57 yields Baseline(branchId, 57), while one resolving to 55 falls
            // through to the 422 below.
            if (changesetInfo.ChangesetId == branchInfo.Changeset)
            {
                baseline = new Baseline(branchInfo.BranchId, changesetInfo.ChangesetId);
                return true;
            }

            error = BuildProblemResult.FromUnprocessableContentMessage(
                $"Changeset '{changesetGuid.Value}' is not the head of branch " +
                $"'{resolvedBranchGuid}'. The baseline is out of date.");

            return false;
        }

        /// <summary>
        /// Carries the resolved branch and changeset ids from TryResolveBaseline to the operation
        /// call. It is left as default when resolution fails.
        /// </summary>
        readonly struct Baseline
        {
            internal Baseline(long branchId, long changesetId)
            {
                BranchId = branchId;
                ChangesetId = changesetId;
            }

            internal long BranchId { get; }
            internal long ChangesetId { get; }
        }

        /// <summary>
        /// Injected authenticator used by all three actions.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
