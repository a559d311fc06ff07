/*
 * Exposes a JSON HTTP API for working with repositories that are addressed by GUID. It covers
 * creating and deleting branches, checkins, reading and deleting changesets, listing tree files,
 * uploading and downloading file content, and checkins of external item entries. Each endpoint is
 * routed twice, and the route without an organization forwards to the organization overload with
 * an empty name. The organization overloads mostly follow one sequence: normalise the name, take
 * the PlasticMethodCall from the HttpContext, authenticate to a SEID, resolve the repository and
 * then the branch or changeset, and hand off to a helper. Every exception is turned into a problem
 * response. The content endpoints authenticate with a query token, and the upload-files and
 * download endpoints give out content URLs built by the nested GetContentUrl class.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.StorageApi.Controllers
{
    /// <summary>
    /// Every action is gated by the storage-API setting filter and marked internal. The controller
    /// keeps no per-request state: its only fields are the two injected services, so each action
    /// rebuilds the method call, the user and the repository from the current request.
    /// </summary>
    [ApiController]
    [Area("StorageApi")]
    [Route("api/v1")]
    [IsStorageApiEnabledSettingFilter]
    [InternalApi]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public class StorageController : ControllerBase
    {
        /// <summary>
        /// Stores the injected services. The authenticator is used at the start of every
        /// organization overload, and the token builder is only passed on to FileContent when
        /// upload or download URLs are produced.
        /// </summary>
        public StorageController(
            IAuthenticateRequest authenticateRequest,
            WebAdmin.WebApi.Controllers.Authentication.ITokenBuilder tokenBuilder)
        {
            mAuthenticateRequest = authenticateRequest;
            mTokenBuilder = tokenBuilder;
        }

        #region branches

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below.
        /// </summary>
        [HttpPost("storage/{repoGuid}/branch")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(Controllers.Models.StorageBranchModel), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult CreateBranch(
            [FromRoute] Guid repoGuid,
            [FromBody] Controllers.Models.Requests.CreateStorageBranchRequest request)
        {
            // An empty organization name is the marker for "no organization", and GetContentUrl
            // also relies on it to leave the organization subpath out of generated URLs.
            return CreateBranch(string.Empty, repoGuid, request);
        }

        /// <summary>
        /// Creates a branch with a GUID chosen by the caller, then stores the request properties on
        /// it. If storing the properties fails, the new branch is removed again.
        /// </summary>
        [HttpPost("organizations/{organizationName}/storage/{repoGuid}/branch")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(Controllers.Models.StorageBranchModel), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult CreateBranch(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromBody] Controllers.Models.Requests.CreateStorageBranchRequest request)
        {
            // Everything runs inside this try, including the rethrow from the compensation block
            // below, so any failure reaches the client as a problem result built from the
            // exception.
            try
            {
                // The route value can still arrive as null, so it is replaced by the same empty
                // string the organization-less route passes, and every later call sees one
                // consistent value.
                organizationName = organizationName ?? string.Empty;

                // The method call is taken from the HttpContext and passed to every later
                // repository call in this action.
                PlasticPipe.Server.PlasticMethodCall methodCall =
               PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                // A null SEID means the request could not be authenticated, so the action returns
                // 401 before reading the body or the repository.
                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                // Both request checks run before the repository lookup, so a malformed body gets
                // 400 even when the repository does not exist.
                if (!Properties.ValidateProperties(request.Properties))
                    return BuildProblemResult.FromBadRequestMessage("Invalid properties");

                // Guid.Empty is what the body binder leaves when the JSON omits the branch GUID,
                // so it is treated as missing.
                if (request.BranchGuid == Guid.Empty)
                    return BuildProblemResult.FromBadRequestMessage("Missing branch guid");

                // A null result covers both an unknown GUID and, presumably, a repository the user
                // cannot see, and both are answered with the same 404.
                Codice.CM.Common.RepositoryInfo repositoryInfo =
                    RepositoriesQuery.GetRepositoryInfoByGuid(
                        organizationName, repoGuid, userSEID, methodCall);

                if (repositoryInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                // The branch is created under request.BranchGuid, and its internal id (result.Id)
                // is what the property store and the compensating delete below use.
                Controllers.Models.StorageBranchModel result = Branch.CreateBranch(
                    organizationName,
                    repositoryInfo,
                    request.BranchGuid,
                    request.ChangesetGuid,
                    request.Comment,
                    userSEID,
                    methodCall);

                // Compensation for the two-step create: if StoreProperties throws, the branch just
                // created is deleted so that no branch is left without its properties. If
                // DeleteBranch also throws, that exception replaces the original one.
                try
                {
                    Properties.StoreProperties(
                      organizationName, repositoryInfo, result.Id, request.Properties, userSEID, methodCall);
                }
                catch
                {
                    Branch.DeleteBranch(
                        organizationName,
                        repositoryInfo,
                        result.Id,
                        userSEID,
                        methodCall);

                    // The bare throw keeps the original exception and stack, and the outer catch
                    // turns it into the problem response.
                    throw;
                }

                // Returns the model produced by Branch.CreateBranch, whose Id is the internal
                // branch id.
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below.
        /// </summary>
        [HttpDelete("storage/{repoGuid}/branch/{branchGuid}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DeleteBranch(
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid branchGuid)
        {
            return DeleteBranch(string.Empty, repoGuid, branchGuid);
        }

        /// <summary>
        /// Deletes a branch that is named by its GUID within a repository named by its GUID. Each
        /// GUID is resolved separately, so the 404 message says which one was missing.
        /// </summary>
        [HttpDelete("organizations/{organizationName}/storage/{repoGuid}/branch/{branchGuid}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DeleteBranch(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid branchGuid)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
               PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                // The repository is resolved first, because the branch lookup needs
                // repositoryInfo.Id rather than the route GUID.
                Codice.CM.Common.RepositoryInfo repositoryInfo =
                    RepositoriesQuery.GetRepositoryInfoByGuid(
                        organizationName, repoGuid, userSEID, methodCall);

                if (repositoryInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                // The branch GUID is only looked up inside the resolved repository, so a branch
                // GUID that belongs to another repository gives the branch 404.
                Codice.CM.Common.BranchInfo branchInfo =
                    Branch.GetBranchInfo(
                        organizationName, repositoryInfo.Id, branchGuid, userSEID, methodCall);

                if (branchInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The branch {branchGuid} was not found");

                // The delete takes the internal branch id from the lookup, not the GUID from the
                // route.
                Branch.DeleteBranch(
                    organizationName, repositoryInfo, branchInfo.Id, userSEID, methodCall);

                // A successful delete answers 200 with no body.
                return Ok();
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        #endregion branches

        #region checkin

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below.
        /// </summary>
        [HttpPost("storage/{repoGuid}/checkin")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(Controllers.Models.Response.CheckinResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult Checkin(
            [FromRoute] Guid repoGuid,
            [FromBody] Controllers.Models.Requests.CheckinRequest request)
        {
            return Checkin(string.Empty, repoGuid, request);
        }

        /// <summary>
        /// Runs a checkin of uploaded files onto an existing branch and returns the GUID of the
        /// changeset it produced.
        /// </summary>
        [HttpPost("organizations/{organizationName}/storage/{repoGuid}/checkin")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(Controllers.Models.Response.CheckinResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult Checkin(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromBody] Controllers.Models.Requests.CheckinRequest request)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
               PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                // The branch GUID is checked before any lookup, so a body without it gets 400
                // without touching the repository.
                if (request.BranchGuid == Guid.Empty)
                    return BuildProblemResult.FromBadRequestMessage("Missing branch guid");

                Codice.CM.Common.RepositoryInfo repositoryInfo =
                    RepositoriesQuery.GetRepositoryInfoByGuid(
                        organizationName, repoGuid, userSEID, methodCall);

                if (repositoryInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                // The branch must exist in this repository. RunCheckin receives the BranchInfo
                // itself, not the GUID.
                Codice.CM.Common.BranchInfo branchInfo =
                    Branch.GetBranchInfo(
                        organizationName, repositoryInfo.Id, request.BranchGuid, userSEID, methodCall);

                if (branchInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The branch {request.BranchGuid} was not found");

                // The base changeset GUID, the file list, the requested result changeset GUID, the
                // comment and the IgnoreCase flag are passed on unchanged. The returned GUID is
                // what the response reports.
                Guid newChangesetGuid = Controllers.Checkin.RunCheckin(
                    organizationName,
                    repositoryInfo,
                    branchInfo,
                    request.BaseChangesetGuid,
                    request.Files,
                    request.ResultChangesetGuid,
                    request.Comment,
                    request.IgnoreCase,
                    userSEID,
                    methodCall);

                // The response body only carries the GUID of the changeset that was created.
                return Ok(new Controllers.Models.Response.CheckinResponse
                {
                    ResultChangesetGuid = newChangesetGuid
                });
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }
        #endregion checkin

        #region changeset

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below.
        /// </summary>
        [HttpDelete("storage/{repoGuid}/changeset/{changesetGuid}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DeleteChangeset(
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid changesetGuid)
        {
            return DeleteChangeset(string.Empty, repoGuid, changesetGuid);
        }

        /// <summary>
        /// Deletes a changeset that is named by its GUID after checking that both the repository
        /// and the changeset exist.
        /// </summary>
        [HttpDelete("organizations/{organizationName}/storage/{repoGuid}/changeset/{changesetGuid}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DeleteChangeset(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid changesetGuid)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
               PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                Codice.CM.Common.RepositoryInfo repositoryInfo =
                    RepositoriesQuery.GetRepositoryInfoByGuid(
                        organizationName, repoGuid, userSEID, methodCall);

                if (repositoryInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                // The changeset GUID is resolved within the repository to a ChangesetInfo, whose
                // ChangesetId is what the delete needs.
                Codice.CM.Common.ChangesetInfo changesetInfo = Controllers.Changeset.GetChangesetInfo(
                    organizationName, repositoryInfo.Id, changesetGuid, userSEID, methodCall);

                if (changesetInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The changeset {changesetGuid} was not found");

                // DeleteChangeset reports success as a bool. False becomes 400 with the GUID shown
                // in cs: form, while an exception still goes through the catch.
                return Controllers.Changeset.DeleteChangeset(
                    organizationName, repositoryInfo, changesetInfo.ChangesetId, userSEID, methodCall) ?
                         Ok() :
                         BuildProblemResult.FromBadRequestMessage($"The changeset cs:{changesetGuid} could not be deleted");
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below.
        /// </summary>
        [HttpGet("storage/{repoGuid}/changeset/{changesetGuid}")]
        [ProducesResponseType(typeof(Controllers.Models.StorageChangesetModel), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult GetChangeset(
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid changesetGuid)
        {
            return GetChangeset(string.Empty, repoGuid, changesetGuid);
        }

        /// <summary>
        /// Returns the changeset model for a GUID. The repository is resolved to a RepId here, and
        /// finding the changeset is left to GetChangesetModel.
        /// </summary>
        [HttpGet("organizations/{organizationName}/storage/{repoGuid}/changeset/{changesetGuid}")]
        [ProducesResponseType(typeof(Controllers.Models.StorageChangesetModel), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult GetChangeset(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid changesetGuid)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
               PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                // This lookup returns a RepId instead of a RepositoryInfo, and it signals an
                // unknown repository with the RepId.Invalid sentinel rather than null.
                Codice.CM.Common.RepId repId = WebAdmin.Controllers.GetRepIdFromGuid.Get(
                    organizationName, repoGuid, userSEID, methodCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                // GetChangesetModel already returns an IActionResult, so whether a missing
                // changeset becomes 404 is decided there and not in this action.
                return Controllers.Changeset.GetChangesetModel(
                    organizationName, repId, changesetGuid, userSEID, methodCall);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below
        /// with all the paging and filter arguments.
        /// </summary>
        [HttpGet("storage/{repoGuid}/changeset/{changesetGuid}/files")]
        [ProducesResponseType(typeof(Controllers.Models.Response.ListChangesetTreeFilesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult ListChangesetTreeFiles(
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid changesetGuid,
            [FromQuery] int offset,
            [FromQuery] int limit,
            [FromQuery] string fileNameFilter,
            [FromQuery] bool ignoreCase)
        {
            return ListChangesetTreeFiles(
                string.Empty, repoGuid, changesetGuid, offset, limit, fileNameFilter, ignoreCase);
        }

        /// <summary>
        /// Lists the files in a changeset's tree, one page at a time. Query values the client
        /// leaves out bind to defaults: 0 for offset and limit, null for the filter, and false for
        /// ignoreCase.
        /// </summary>
        [HttpGet("organizations/{organizationName}/storage/{repoGuid}/changeset/{changesetGuid}/files")]
        [ProducesResponseType(typeof(Controllers.Models.Response.ListChangesetTreeFilesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult ListChangesetTreeFiles(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid changesetGuid,
            [FromQuery] int offset,
            [FromQuery] int limit,
            [FromQuery] string fileNameFilter,
            [FromQuery] bool ignoreCase)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
               PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                Codice.CM.Common.RepId repId = WebAdmin.Controllers.GetRepIdFromGuid.Get(
                    organizationName, repoGuid, userSEID, methodCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                // The changeset must exist in the resolved repository, and its ChangesetId picks
                // the tree to list.
                Codice.CM.Common.ChangesetInfo changesetInfo = Controllers.Changeset.GetChangesetInfo(
                    organizationName, repId, changesetGuid, userSEID, methodCall);

                if (changesetInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The changeset {changesetGuid} was not found");

                // Offset, limit, filter and case flag are passed to Changeset.ListFiles without
                // any checks, so their meaning, including a limit of 0, is decided there.
                Controllers.Models.Response.ListChangesetTreeFilesResponse result =
                    Controllers.Changeset.ListFiles(
                        organizationName, repId, changesetInfo.ChangesetId,
                        offset, limit, fileNameFilter, ignoreCase, userSEID, methodCall);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below
        /// with all the paging and filter arguments.
        /// </summary>
        [HttpGet("storage/{repoGuid}/branch/{branchGuid}/files")]
        [ProducesResponseType(typeof(Controllers.Models.Response.ListChangesetTreeFilesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult ListBranchTreeFiles(
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid branchGuid,
            [FromQuery] int offset,
            [FromQuery] int limit,
            [FromQuery] string fileNameFilter,
            [FromQuery] bool ignoreCase)
        {
            return ListBranchTreeFiles(
                string.Empty, repoGuid, branchGuid, offset, limit, fileNameFilter, ignoreCase);
        }

        /// <summary>
        /// Lists tree files for a branch by handing the changeset id stored on the branch to the
        /// same ListFiles used by the changeset endpoint, so both endpoints return the same
        /// response type.
        /// </summary>
        [HttpGet("organizations/{organizationName}/storage/{repoGuid}/branch/{branchGuid}/files")]
        [ProducesResponseType(typeof(Controllers.Models.Response.ListChangesetTreeFilesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult ListBranchTreeFiles(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid branchGuid,
            [FromQuery] int offset,
            [FromQuery] int limit,
            [FromQuery] string fileNameFilter,
            [FromQuery] bool ignoreCase)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
               PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                Codice.CM.Common.RepId repId = WebAdmin.Controllers.GetRepIdFromGuid.Get(
                    organizationName, repoGuid, userSEID, methodCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                // The branch is looked up with the RepId. Its Changeset field then stands in for
                // the changeset id that the changeset endpoint takes from a GUID.
                Codice.CM.Common.BranchInfo branchInfo = Controllers.Branch.GetBranchInfo(
                    organizationName, repId, branchGuid, userSEID, methodCall);

                if (branchInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The branch {branchGuid} was not found");

                // branchInfo.Changeset is passed where the changeset endpoint passes
                // changesetInfo.ChangesetId. The paging arguments are passed on unchanged.
                Controllers.Models.Response.ListChangesetTreeFilesResponse result =
                    Controllers.Changeset.ListFiles(
                        organizationName, repId, branchInfo.Changeset,
                        offset, limit, fileNameFilter, ignoreCase, userSEID, methodCall);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }
        #endregion

        #region files and content

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below,
        /// keeping a missing expiration as null.
        /// </summary>
        [HttpPost("storage/{repoGuid}/files")]
        [ProducesResponseType(typeof(Controllers.Models.Response.UploadFilesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult UploadFiles(
            [FromRoute] Guid repoGuid,
            [FromBody] Controllers.Models.Requests.UploadFilesRequest uploadFilesRequest,
            [FromQuery] uint? expiration)
        {
            return UploadFiles(
                string.Empty, repoGuid, uploadFilesRequest, expiration);
        }

        /// <summary>
        /// Registers files to upload and returns the response from FileContent, which includes
        /// content URLs made by GetContentUrl and tokens from mTokenBuilder.
        /// </summary>
        [HttpPost("organizations/{organizationName}/storage/{repoGuid}/files")]
        [ProducesResponseType(typeof(Controllers.Models.Response.UploadFilesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult UploadFiles(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromBody] Controllers.Models.Requests.UploadFilesRequest uploadFilesRequest,
            [FromQuery] uint? expiration)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
               PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                Codice.CM.Common.RepositoryInfo repositoryInfo =
                    RepositoriesQuery.GetRepositoryInfoByGuid(
                        organizationName, repoGuid, userSEID, methodCall);

                if (repositoryInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                // Unlike the other body checks in this controller, the check for a missing or
                // empty file list runs after the repository lookup, so an unknown repository is
                // reported first.
                if (uploadFilesRequest.Files == null || uploadFilesRequest.Files.Count == 0)
                    return BuildProblemResult.FromBadRequestMessage("Missing files to upload");

                // A given expiration goes through GetExpirationTimeSpan. Without one, the server's
                // configured upload expiration is used, and that value is not clamped here.
                return FileContent.CalculateUploadFilesResponse(
                    organizationName,
                    repositoryInfo,
                    userSEID,
                    uploadFilesRequest,
                    new GetContentUrl(organizationName, repoGuid, Request),
                    expiration.HasValue ? GetExpirationTimeSpan(expiration.Value) :
                    Codice.CM.Server.ServerConf.Get().GetStorageApiUploadSignedUrlExpiration(),
                    mTokenBuilder,
                    methodCall);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below,
        /// keeping every optional query value as it is.
        /// </summary>
        [HttpPut("storage/{repoGuid}/content/{dataId}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [RequestSizeLimit(uint.MaxValue)]
        public IActionResult UploadContent(
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid dataId,
            [FromQuery] ulong? segment,
            [FromQuery] bool? isLastSegment,
            [FromQuery] string token)
        {
            return UploadContent(
                string.Empty, repoGuid, dataId, segment, isLastSegment, token);
        }

        /// <summary>
        /// Receives raw file content, either whole or as one numbered segment. The request size
        /// limit is raised to uint.MaxValue bytes (4294967295, about 4 GiB).
        /// </summary>
        [HttpPut("organizations/{organizationName}/storage/{repoGuid}/content/{dataId}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [RequestSizeLimit(uint.MaxValue)]
        public IActionResult UploadContent(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid dataId,
            [FromQuery] ulong? segment,
            [FromQuery] bool? isLastSegment,
            [FromQuery] string token)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                // Content uploads authenticate with the query token together with the repository
                // and data ids as strings, not through the plain Authenticate used by the JSON
                // endpoints.
                Codice.CM.Common.SEID user = mAuthenticateRequest.AuthenticateUpload(
                    HttpContext, organizationName, repoGuid.ToString(), dataId.ToString(), token, methodCall);

                if (user == null)
                    return Unauthorized();

                Codice.CM.Common.RepId repId = WebAdmin.Controllers.GetRepIdFromGuid.Get(
                    organizationName, repoGuid, user, methodCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                // A request without a Content-Length header is counted as length 0 in the segment
                // validation and in storage.
                long contentLength = HttpContext.Request.ContentLength ?? 0;

                // On failure the validator supplies its own IActionResult, which is returned as it
                // is.
                if (!ValidateSegmentSize.TryValidateSegmentSize(
                    contentLength, segment, isLastSegment, out IActionResult validationResult))
                    return validationResult;

                // The explicit casts turn StringValues into a string: null when the header is
                // absent, and the values joined with commas when it is repeated.
                var contentEncoding = (string)HttpContext.Request.Headers[Microsoft.Net.Http.Headers.HeaderNames.ContentEncoding];
                var contentType = (string)HttpContext.Request.Headers[Microsoft.Net.Http.Headers.HeaderNames.ContentType];
                // Only the exact, case-sensitive value "true" sets the flag. Any other value, or
                // no header at all, leaves it false.
                bool bSkipCompression = HttpContext.Request.Headers["X-Plastic-No-Compression"] == "true";

                // A missing or unparsable digest header becomes HashInfo.Empty rather than an
                // error, so digests are optional for the client.
                Codice.CM.Common.HashInfo fullFileHash = ParseHashHeader(HttpContext.Request.Headers, "Content-Digest");
                Codice.CM.Common.HashInfo segmentHash = ParseHashHeader(HttpContext.Request.Headers, "Repr-Digest");

                // The presence of the segment query value selects the path. A segment without
                // isLastSegment is treated as not the last one.
                return segment.HasValue
                    ? UploadSegment(organizationName, repId, dataId, segment.Value,
                        isLastSegment ?? false, contentLength, fullFileHash, segmentHash,
                        contentEncoding, contentType, bSkipCompression, user, methodCall)
                    : UploadFile(organizationName, repId, dataId, contentLength,
                        segmentHash, contentEncoding, contentType, bSkipCompression, user, methodCall);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Stores the whole request body as one file. A revision id of -1 from TryStoreFile means
        /// the store was refused, and it becomes 400.
        /// </summary>
        IActionResult UploadFile(
            string organizationName,
            Codice.CM.Common.RepId repId,
            Guid dataId,
            long contentLength,
            Codice.CM.Common.HashInfo fullFileHash,
            string contentEncoding,
            string contentType,
            bool bSkipCompression,
            Codice.CM.Common.SEID user,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            // The value passed as bSkipCompression is true when the client sent any
            // Content-Encoding or set the no-compression header. For example, a body sent with
            // "Content-Encoding: gzip" and no other header gives true.
            bool compress = !string.IsNullOrEmpty(contentEncoding) | bSkipCompression;

            int revId = WebAdmin.Controllers.UploadFile.TryStoreFile(
                organizationName, repId, dataId,
                HttpContext.Request.Body, contentLength, fullFileHash,
                bSkipCompression: compress,
                user, methodCall);

            // Metadata attributes are written only after the store succeeds, because they are
            // attached to the returned revision id.
            if (revId == -1)
                return BadRequest();

            // The encoding and content type from the request are recorded on the revision so
            // DownloadContent can send them back later.
            StoreMetadataAttributes(
                organizationName, repId, revId, contentEncoding, contentType, user, methodCall);

            return Ok();
        }

        /// <summary>
        /// Stores one segment of a file. The stored revision id comes back through the out
        /// parameter.
        /// </summary>
        IActionResult UploadSegment(
            string organizationName,
            Codice.CM.Common.RepId repId,
            Guid dataId,
            ulong segment,
            bool isLastSegment,
            long contentLength,
            Codice.CM.Common.HashInfo segmentHash,
            Codice.CM.Common.HashInfo fullFileHash,
            string contentEncoding,
            string contentType,
            bool bSkipCompression,
            Codice.CM.Common.SEID user,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            // TryStoreSegment returns false to reject a segment, which becomes 400. The same
            // compression rule as UploadFile applies: any Content-Encoding or the no-compression
            // header gives true.
            if (!WebAdmin.Controllers.UploadFile.TryStoreSegment(organizationName, repId, dataId, segment, isLastSegment,
                HttpContext.Request.Body,
                (int)contentLength, segmentHash,
                fullFileHash,
                bSkipCompression: !string.IsNullOrEmpty(contentEncoding) | bSkipCompression,
                user, methodCall, out int revId))
            {
                return BadRequest();
            }

            // Attributes are stored only once, with the last segment, so earlier segments never
            // write metadata.
            if (isLastSegment)
            {
                StoreMetadataAttributes(
                    organizationName, repId, revId, contentEncoding, contentType, user, methodCall);
            }

            return Ok();
        }

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below,
        /// keeping a missing expiration as null.
        /// </summary>
        [HttpGet("storage/{repoGuid}/file/{dataId}")]
        [ProducesResponseType(typeof(Controllers.Models.Response.DownloadFileResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DownloadPendingToCheckin(
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid dataId,
            [FromQuery] uint? expiration)
        {
            return DownloadPendingToCheckin(
                string.Empty,
                repoGuid,
                dataId,
                expiration);
        }

        /// <summary>
        /// Returns download information for content that was uploaded but not yet checked in,
        /// addressed by its data id, with a signed content URL.
        /// </summary>
        [HttpGet("organizations/{organizationName}/storage/{repoGuid}/file/{dataId}")]
        [ProducesResponseType(typeof(Controllers.Models.Response.DownloadFileResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DownloadPendingToCheckin(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid dataId,
            [FromQuery] uint? expiration)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                Codice.CM.Common.RepositoryInfo repositoryInfo =
                    RepositoriesQuery.GetRepositoryInfoByGuid(
                        organizationName, repoGuid, userSEID, methodCall);

                if (repositoryInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                // A given expiration is clamped by GetExpirationTimeSpan. Otherwise the configured
                // download expiration is used, and the upload expiration only applies in
                // UploadFiles.
                return FileContent.CalculateDownloadFileResponseFromUploadId(
                    organizationName,
                    repositoryInfo,
                    dataId,
                    userSEID,
                    new GetContentUrl(organizationName, repoGuid, Request),
                    expiration.HasValue ? GetExpirationTimeSpan(expiration.Value) :
                    Codice.CM.Server.ServerConf.Get().GetStorageApiDownloadSignedUrlExpiration(),
                    mTokenBuilder,
                    methodCall);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// The catch-all {*path} parameter takes the rest of the URL, slashes included, so nested
        /// file paths reach the action as one string.
        /// </summary>
        [HttpGet("storage/{repoGuid}/changeset/{changesetGuid}/file/{*path}")]
        [ProducesResponseType(typeof(Controllers.Models.Response.DownloadFileResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DownloadFileFromChangesetAndFilePath(
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid changesetGuid,
            [FromRoute] string path,
            [FromQuery] uint? expiration)
        {
            return DownloadFileFromChangesetAndFilePath(
                string.Empty, repoGuid, changesetGuid, path, expiration);
        }

        /// <summary>
        /// Returns download information for a file path in a changeset that is named by its GUID,
        /// after resolving the repository and the changeset.
        /// </summary>
        [HttpGet("organizations/{organizationName}/storage/{repoGuid}/changeset/{changesetGuid}/file/{*path}")]
        [ProducesResponseType(typeof(Controllers.Models.Response.DownloadFileResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DownloadFileFromChangesetAndFilePath(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid changesetGuid,
            [FromRoute] string path,
            [FromQuery] uint? expiration)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                Codice.CM.Common.RepositoryInfo repositoryInfo =
                    RepositoriesQuery.GetRepositoryInfoByGuid(
                        organizationName, repoGuid, userSEID, methodCall);

                if (repositoryInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                Codice.CM.Common.ChangesetInfo changesetInfo = Controllers.Changeset.GetChangesetInfo(
                    organizationName, repositoryInfo.Id, changesetGuid, userSEID, methodCall);

                if (changesetInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The changeset {changesetGuid} was not found");

                // The resolved ChangesetId and the raw path are passed on. Whether the path
                // exists, and the 400 response this endpoint declares, are handled inside
                // FileContent.
                return FileContent.CalculateDownloadFileResponseFromChangesetAndPath(
                    organizationName,
                    repositoryInfo,
                    changesetInfo.ChangesetId,
                    path,
                    userSEID,
                    new GetContentUrl(organizationName, repoGuid, Request),
                    expiration.HasValue ? GetExpirationTimeSpan(expiration.Value) :
                    Codice.CM.Server.ServerConf.Get().GetStorageApiDownloadSignedUrlExpiration(),
                    mTokenBuilder,
                    methodCall);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below.
        /// </summary>
        [HttpGet("storage/{repoGuid}/branch/{branchGuid}/file/{*path}")]
        [ProducesResponseType(typeof(Controllers.Models.Response.DownloadFileResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DownloadFileFromBranchAndFilePath(
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid branchGuid,
            [FromRoute] string path,
            [FromQuery] uint? expiration)
        {
            return this.DownloadFileFromBranchAndFilePath(
                string.Empty, repoGuid, branchGuid, path, expiration);
        }

        /// <summary>
        /// Like the changeset download, but the changeset comes from the branch, so the file is
        /// read from the changeset stored in the branch info.
        /// </summary>
        [HttpGet("organizations/{organizationName}/storage/{repoGuid}/branch/{branchGuid}/file/{*path}")]
        [ProducesResponseType(typeof(Controllers.Models.Response.DownloadFileResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DownloadFileFromBranchAndFilePath(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid branchGuid,
            [FromRoute] string path,
            [FromQuery] uint? expiration)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                Codice.CM.Common.RepositoryInfo repositoryInfo =
                    RepositoriesQuery.GetRepositoryInfoByGuid(
                        organizationName, repoGuid, userSEID, methodCall);

                if (repositoryInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                Codice.CM.Common.BranchInfo branchInfo = Controllers.Branch.GetBranchInfo(
                    organizationName, repositoryInfo.Id, branchGuid, userSEID, methodCall);

                if (branchInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The branch {branchGuid} was not found");

                // branchInfo.Changeset takes the place of the changeset id, so this call and the
                // changeset-path download share one implementation.
                return FileContent.CalculateDownloadFileResponseFromChangesetAndPath(
                    organizationName,
                    repositoryInfo,
                    branchInfo.Changeset,
                    path,
                    userSEID,
                    new GetContentUrl(organizationName, repoGuid, Request),
                    expiration.HasValue ? GetExpirationTimeSpan(expiration.Value) :
                    Codice.CM.Server.ServerConf.Get().GetStorageApiDownloadSignedUrlExpiration(),
                    mTokenBuilder,
                    methodCall);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below,
        /// keeping token and item as they are.
        /// </summary>
        [HttpGet("storage/{repoGuid}/content/{dataId}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DownloadContent(
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid dataId,
            [FromQuery] string token,
            [FromQuery] string item)
        {
            return DownloadContent(string.Empty, repoGuid, dataId, token, item);
        }

        /// <summary>
        /// Streams stored content for a data id. The data id is resolved either to a checked-in
        /// revision or to a completed pending upload.
        /// </summary>
        [HttpGet("organizations/{organizationName}/storage/{repoGuid}/content/{dataId}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DownloadContent(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid dataId,
            [FromQuery] string token,
            [FromQuery] string item)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;
                PlasticPipe.Server.PlasticMethodCall methodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                // Authenticates with the download token together with the repository and data ids,
                // like the upload endpoint does with AuthenticateUpload.
                Codice.CM.Common.SEID user = mAuthenticateRequest.AuthenticateDownload(
                    HttpContext, organizationName, repoGuid.ToString(), dataId.ToString(), token, methodCall);

                if (user == null)
                    return Unauthorized();

                Codice.CM.Common.RepId repId = WebAdmin.Controllers.GetRepIdFromGuid.Get(
                    organizationName, repoGuid, user, methodCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                // A null RevisionInfo means the data id is not a checked-in revision, and the
                // branch below falls back to the pending-upload record.
                Codice.CM.Common.RevisionInfo revisionInfo =
                    WebAdmin.Controllers.GetRevisionInfoFromGuid.Get(
                        organizationName,
                        repId,
                        dataId,
                        user,
                        methodCall);

                // Both values are set on either branch below before they are used, whichever
                // source the content comes from.
                long revId;
                long totalSize;

                if (revisionInfo == null)
                {
                    Codice.CM.Data.FileToUploadInfo info =
                        DownloadPendingToCheckinFile.GetFileToUpload(
                            organizationName, repId, dataId, user, methodCall);

                    // A pending upload whose segments have not all arrived is reported as not
                    // available (404) rather than served in part.
                    if (!info.IsComplete)
                        return BuildProblemResult.FromNotFoundMessage($"Content {dataId} is not available");


                    // For pending uploads the revision id and size come from the upload record,
                    // not from a checked-in revision.
                    revId = info.NewRevisionId;
                    totalSize = info.TotalSize;
                }
                else
                {
                    revId = revisionInfo.Id;
                    totalSize = revisionInfo.Size;
                }

                // RevisionContentResult needs the numeric organization id, so the name is resolved
                // through the configured organizations.
                uint organizationId = Codice.CM.Server.Organizations.GetOrganizationIdFromName(
                    Codice.CM.Server.Organizations.GetIfConfigured(), organizationName);

                // The attributes written by StoreMetadataAttributes at upload time are read back
                // here. The long revision id is narrowed to int to match the attribute API.
                string revisionEncoding = ContentEncodingAttribute.Get(
                    organizationName, repId, (int)revId, user, methodCall);

                string revisionContentType = ContentTypeAttribute.Get(
                    organizationName, repId, (int)revId, user, methodCall);

                // The hash is given only for checked-in revisions and is null for pending uploads.
                // The content is sent as an attachment named by item, or by an empty string when
                // item is absent.
                return new WebAdmin.WebApi.Controllers.Queries.RevisionContentResult(
                    organizationId,
                    repId,
                    revId,
                    totalSize,
                    revisionInfo == null ? null : revisionInfo.Hash,
                    revisionContentType,
                    revisionEncoding,
                    null,
                    null,
                    WebAdmin.WebApi.Controllers.Queries.RevisionContentResult.ContentDisposition.Attachment,
                    item ?? string.Empty,
                    null,
                    user);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below.
        /// </summary>
        [HttpDelete("storage/{repoGuid}/files")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DeletePendingToCheckin(
            [FromRoute] Guid repoGuid,
            [FromBody] Controllers.Models.Requests.DeleteFilesRequest request)
        {
            return DeletePendingToCheckin(string.Empty, repoGuid, request);
        }

        /// <summary>
        /// Deletes pending uploads listed by data id in the request body. The list is checked
        /// before the repository lookup.
        /// </summary>
        [HttpDelete("organizations/{organizationName}/storage/{repoGuid}/files")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult DeletePendingToCheckin(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromBody] Controllers.Models.Requests.DeleteFilesRequest request)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                // A null or empty DataIds list gets 400 before any repository work.
                if (request.DataIds == null || request.DataIds.Count == 0)
                    return BuildProblemResult.FromBadRequestMessage("Missing files to delete");

                Codice.CM.Common.RepositoryInfo repositoryInfo =
                    RepositoriesQuery.GetRepositoryInfoByGuid(
                        organizationName, repoGuid, userSEID, methodCall);

                if (repositoryInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                // All the listed data ids go to a single Delete call, which decides what happens
                // to ids that are unknown.
                Controllers.DeletePendingToCheckinFiles.Delete(
                    organizationName,
                    repositoryInfo,
                    request.DataIds,
                    userSEID,
                    methodCall);

                return Ok();
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Turns a client expiration in seconds into a TimeSpan. 0, or anything over 604800 (seven
        /// days), becomes 604800. For example 3600 gives one hour, while 0 and 1000000 both give
        /// seven days.
        /// </summary>
        static TimeSpan GetExpirationTimeSpan(uint expirationInSeconds)
        {
            // in case of an error or a number too big, we will use the default value
            if (expirationInSeconds == 0 || expirationInSeconds > 604800)
                expirationInSeconds = 604800;

            return TimeSpan.FromSeconds(expirationInSeconds);
        }

        /// <summary>
        /// Writes the encoding and content-type attributes for a revision, each one only when its
        /// value is neither null nor empty, so either may be stored without the other.
        /// </summary>
        static void StoreMetadataAttributes(
            string org,
            Codice.CM.Common.RepId repId,
            int revId,
            string encoding,
            string contentType,
            Codice.CM.Common.SEID user,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            if (!string.IsNullOrEmpty(encoding))
            {
                ContentEncodingAttribute.Store(org, repId, revId, encoding, user, methodCall);
            }

            if (!string.IsNullOrEmpty(contentType))
            {
                ContentTypeAttribute.Store(org, repId, revId, contentType, user, methodCall);
            }
        }

        /// <summary>
        /// Reads one digest header and parses it. A missing header casts to null, and that, like
        /// any unparsable value, yields HashInfo.Empty.
        /// </summary>
        static Codice.CM.Common.HashInfo ParseHashHeader(
            Microsoft.AspNetCore.Http.IHeaderDictionary requestHeaders, string header)
        {
            return HashHeaderParser.TryParse((string)requestHeaders[header],
                out Codice.CM.Common.HashInfo result) ? result : Codice.CM.Common.HashInfo.Empty;
        }

        /// <summary>
        /// Implements the FileContent.IGetContentUrl interface to get the content URL
        /// </summary>
        internal class GetContentUrl : FileContent.IGetContentUrl
        {
            /// <summary>
            /// A format string with {0} for the content id and {1} for the token, built once per
            /// request by the constructor.
            /// </summary>
            readonly string mBaseUrlFormat;

            /// <summary>
            /// Builds the URL format from the scheme, the host, the organization subpath and the
            /// repository GUID. The doubled braces survive the interpolation as the {0} and {1}
            /// placeholders that string.Format fills later.
            /// </summary>
            public GetContentUrl(string organizationName, Guid repoGuid, HttpRequest request)
            {
                // An empty organization name leaves the segment out, which matches the
                // organization-less routes of this controller.
                string organizationSubpath = string.IsNullOrEmpty(organizationName) ?
                    string.Empty : "/organizations/" + organizationName;

                mBaseUrlFormat = $"{GetScheme(request)}://{GetHost(request)}/api/v1{organizationSubpath}" +
                    $"/storage/{repoGuid}/content/{{0}}?token={{1}}";
            }

            /// <summary>
            /// Fills in the content id and token. The result points at the GET or PUT content route
            /// of this controller, including the organization form when a name was given.
            /// </summary>
            string FileContent.IGetContentUrl.Get(Guid contentId, string token)
            {
                return string.Format(mBaseUrlFormat, contentId, token);
            }

            /// <summary>
            /// A host set in the server configuration overrides the request's own Host value, which
            /// includes the port when one was sent.
            /// </summary>
            static string GetHost(HttpRequest request)
            {
                string configuredHost = Codice.CM.Server.ServerConf.Get().GetStorageApiContentUrlHost();

                if (!string.IsNullOrEmpty(configuredHost))
                    return configuredHost;

                return request.Host.ToString();
            }

            /// <summary>
            /// A scheme set in the server configuration overrides the scheme of the incoming
            /// request, so both URL parts can be fixed independently.
            /// </summary>
            static string GetScheme(HttpRequest request)
            {
                string configuredScheme = Codice.CM.Server.ServerConf.Get().GetStorageApiContentUrlScheme();

                if (!string.IsNullOrEmpty(configuredScheme))
                    return configuredScheme;

                return request.Scheme;
            }
        }
        #endregion __files_and_content

        #region external_checkin
        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below.
        /// </summary>
        [HttpPost("storage/{repoGuid}/externalcheckin")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(Controllers.Models.Response.CheckinResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult ExternalCheckin(
            [FromRoute] Guid repoGuid,
            [FromBody] Controllers.Models.Requests.ExternalCheckinRequest request)
        {
            return ExternalCheckin(string.Empty, repoGuid, request);
        }

        /// <summary>
        /// Checks in external item entries onto an existing branch. The flow matches Checkin,
        /// except that Entries go to CheckinExternalItemEntries and there is no IgnoreCase flag.
        /// </summary>
        [HttpPost("organizations/{organizationName}/storage/{repoGuid}/externalcheckin")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(Controllers.Models.Response.CheckinResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult ExternalCheckin(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromBody] Controllers.Models.Requests.ExternalCheckinRequest request)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
               PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                // As in Checkin, a missing branch GUID gets 400 before the repository is looked
                // up.
                if (request.BranchGuid == Guid.Empty)
                    return BuildProblemResult.FromBadRequestMessage("Missing branch guid");

                Codice.CM.Common.RepositoryInfo repositoryInfo =
                    RepositoriesQuery.GetRepositoryInfoByGuid(
                        organizationName, repoGuid, userSEID, methodCall);

                if (repositoryInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                Codice.CM.Common.BranchInfo branchInfo =
                    Branch.GetBranchInfo(
                        organizationName, repositoryInfo.Id, request.BranchGuid, userSEID, methodCall);

                if (branchInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The branch {request.BranchGuid} was not found");

                // The base changeset GUID, the entries, the requested result changeset GUID and
                // the comment are passed on unchanged, and the returned GUID is reported.
                Guid newChangesetGuid = Controllers.CheckinExternalItemEntries.RunCheckin(
                    organizationName,
                    repositoryInfo,
                    branchInfo,
                    request.BaseChangesetGuid,
                    request.Entries,
                    request.ResultChangesetGuid,
                    request.Comment,
                    userSEID,
                    methodCall);

                return Ok(new Controllers.Models.Response.CheckinResponse
                {
                    ResultChangesetGuid = newChangesetGuid
                });
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// This route has no organization segment and forwards to the organization overload below.
        /// </summary>
        [HttpGet("storage/{repoGuid}/changeset/{changesetGuid}/externalitems")]
        [ProducesResponseType(typeof(Controllers.Models.Response.ListExternalItemEntriesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult ListExternalItemEntries(
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid changesetGuid)
        {
            return ListExternalItemEntries(string.Empty, repoGuid, changesetGuid);
        }

        /// <summary>
        /// Reads the external item entries recorded for a changeset and returns them in a list
        /// response.
        /// </summary>
        [HttpGet("organizations/{organizationName}/storage/{repoGuid}/changeset/{changesetGuid}/externalitems")]
        [ProducesResponseType(typeof(Controllers.Models.Response.ListExternalItemEntriesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult ListExternalItemEntries(
            [FromRoute] string organizationName,
            [FromRoute] Guid repoGuid,
            [FromRoute] Guid changesetGuid)
        {
            try
            {
                organizationName = organizationName ?? string.Empty;

                PlasticPipe.Server.PlasticMethodCall methodCall =
               PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                Codice.CM.Common.SEID userSEID = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, methodCall);

                if (userSEID == null)
                    return Unauthorized();

                Codice.CM.Common.RepId repId = WebAdmin.Controllers.GetRepIdFromGuid.Get(
                    organizationName, repoGuid, userSEID, methodCall);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return BuildProblemResult.FromNotFoundMessage($"The repository {repoGuid} was not found");

                Codice.CM.Common.ChangesetInfo changesetInfo = Controllers.Changeset.GetChangesetInfo(
                    organizationName, repId, changesetGuid, userSEID, methodCall);

                if (changesetInfo == null)
                    return BuildProblemResult.FromNotFoundMessage($"The changeset {changesetGuid} was not found");

                // ReadExternalItemEntries works on the resolved ChangesetId. A null result is kept
                // apart from an empty list.
                List<Controllers.Models.ExternalItemEntry> result =
                    Controllers.ReadExternalItemEntries.Read(
                        organizationName,
                        repId,
                        changesetInfo.ChangesetId,
                        userSEID,
                        methodCall);

                // Null means no entries content exists for the changeset and gives 404, while an
                // empty list would still return 200.
                if (result == null)
                    return BuildProblemResult.FromNotFoundMessage("The references content was not found");

                return Ok(new Controllers.Models.Response.ListExternalItemEntriesResponse
                {
                    Entries = result
                });
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }
        #endregion _external_checkin

        /// <summary>
        /// Used by every organization overload: Authenticate for the JSON endpoints, and
        /// AuthenticateUpload or AuthenticateDownload for the token-based content endpoints.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;
        /// <summary>
        /// Only passed on to FileContent by the upload-files and download endpoints, for the tokens
        /// placed in content URLs.
        /// </summary>
        readonly WebAdmin.WebApi.Controllers.Authentication.ITokenBuilder mTokenBuilder;
    }
}
