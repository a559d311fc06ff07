using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using PlasticPipe.Server;

using WebAdmin.Attributes;
using WebAdmin.Controllers;
using WebAdmin.WebApi;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkspaceApi.Controllers.Models;
using WebAdmin.WorkspaceApi.Controllers.Models.Requests;
using WebAdmin.WorkspaceApi.Controllers.Models.Responses;

namespace WebAdmin.WorkspaceApi.Controllers
{
    /// <summary>
    /// Each endpoint appears twice: a route without organization that forwards string.Empty, and an
    /// organization-scoped route that does the work. The class attributes apply to every action.
    /// Every working action authenticates through IAuthenticateRequest before touching a workspace
    /// and turns exceptions into problem results.
    /// </summary>
    [ApiController]
    [Area("WorkspaceApi")]
    [Route("api/v1")]
    [AreWorkspacesEnabledSettingFilter]
    [InternalApi]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public class WorkspacesController : ControllerBase
    {
        /// <summary>
        /// The authenticator is the only dependency. It is stored once and used by every action.
        /// </summary>
        public WorkspacesController(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        ///    <c>GET /api/v1/workspaces/{workspaceGuid}/tree/{*path}?recurse=true</c>
        /// </summary>
        /// <remarks>
        ///    Gets the tree from a path for a specific workspace
        /// </remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="path">A relative path to the workspace root</param>
        /// <param name="recurse">Specifies tree walk down recursively (all the tree)</param>
        /// <param name="ignoreCase">Ignore Case On Filesystem</param>
        [ProducesResponseType(typeof(TreeResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpGet("workspaces/{workspaceGuid}/tree/{*path}")]
        public IActionResult GetTree(Guid workspaceGuid, string path,
            [FromQuery(Name = "recurse")] bool recurse, [FromQuery(Name = "ignoreCase")] bool ignoreCase = false)
        {
            // The organization-less route passes string.Empty, the same value the organization
            // overload uses in place of a null name.
            return GetTree(string.Empty, workspaceGuid, path, recurse, ignoreCase);
        }

        /// <summary>
        ///    <c>GET /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/tree/{*path}?recurse=true</c>
        /// </summary>
        /// <remarks>
        ///    Gets the tree from a path for a specific workspace
        /// </remarks>
        /// <param name="organizationName">The organizationName where the repository exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="path">A relative path to the workspace root</param>
        /// <param name="recurse">Specifies tree walk down recursively (all the tree)</param>
        /// <param name="ignoreCase">Ignore Case On Filesystem</param>
        [ProducesResponseType(typeof(TreeResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpGet("organizations/{organizationName}/workspaces/{workspaceGuid}/tree/{*path}")]
        public IActionResult GetTree(string organizationName, Guid workspaceGuid, string path,
            [FromQuery(Name = "recurse")] bool recurse, [FromQuery(Name = "ignoreCase")] bool ignoreCase = false)
        {
            try
            {
                // A null organization becomes the empty string, the same value the
                // organization-less routes pass, so later calls never receive null.
                if (organizationName == null)
                    organizationName = string.Empty;

                // The method-call object is read from the current HttpContext. The same instance
                // is passed to authentication and to every server call of this request.
                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                // Authentication must come first because the SEID it returns is needed by the
                // workspace lookup and every later call. A null SEID means 401.
                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                // The guid is resolved with the caller's organization and identity. RepId.Invalid
                // gets 404 and nothing further runs.
                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                // Usage is tracked only after authentication and lookup succeed, so rejected
                // requests are not counted.
                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspaces get tree", string.Empty);

                // With the catch-all route, path is null when the URL stops right after "tree",
                // and it is passed on unchanged. A missing recurse is false.
                return GetWorkspaceTree.Get(
                    organizationName, repId,
                    path, recurse, ignoreCase,
                    GetWorkspaceTree.DefaultLoadFilterRules, authenticatedSeid, plasticMethodCall);
            }
            catch (Exception ex)
            {
                // Every exception in the action becomes a ProblemDetails result through
                // FromException. No exception from inside the try reaches the framework.
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>GET /api/v1/workspaces/{workspaceGuid}/content/{revisionGuid}?segment={segment}</c>
        /// </summary>
        /// <remarks>
        ///    Retrieves a file content for a given revision.
        ///
        ///    A file can be downloaded entirely or in segments.
        ///    When uploaded by segments, the download counterpart HAS to be
        ///     by segments as well.
        ///
        ///    In order to download a file in segments the Server.MaxFileTransferSize value
        ///     has to be obtained through the /serverconfigurations API
        ///
        ///    After that, the file can be retrieved segment by segment using the "segment"
        ///     parameter in the query:
        ///   segment=0 -> downloads the first [0 .. MaxFileTransferSize-1] bytes of the file
        ///   segment=1 -> downloads the second [MaxFileTransferSize .. (2*MaxFileTransferSize-1)] bytes of the file, etc.
        ///
        ///    The parameter ?segment= when it's not present, means that the entire file will
        ///     be downloaded in a single HTTP request.
        /// </remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="revisionGuid">The revision unique identifier</param>
        /// <param name="segment">Download segment</param>
        [ProducesResponseType(typeof(FileStreamResult), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [Produces("application/octet-stream",
            "application/json",
            Type = typeof(FileStreamResult))]
        [HttpGet("workspaces/{workspaceGuid}/content/{revisionGuid:guid}")]
        public IActionResult GetFileContent(Guid workspaceGuid, Guid revisionGuid,
            [FromQuery(Name = "segment")] long? segment)
        {
            return GetFileContent(string.Empty, workspaceGuid, revisionGuid, segment);
        }

        /// <summary>
        ///    <c>GET /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/content/{revisionGuid}?segment={segment}</c>
        /// </summary>
        /// <remarks>
        ///    Retrieves a file content for a given revision.
        ///
        ///    A file can be downloaded entirely or in segments.
        ///    When uploaded by segments, the download counterpart HAS to be
        ///     by segments as well.
        ///
        ///    In order to download a file in segments the Server.MaxFileTransferSize value
        ///     has to be obtained through the /serverconfigurations API
        ///
        ///    After that, the file can be retrieved segment by segment using the "segment"
        ///     parameter in the query:
        ///   segment=0 -> downloads the first [0 .. MaxFileTransferSize-1] bytes of the file
        ///   segment=1 -> downloads the second [MaxFileTransferSize .. (2*MaxFileTransferSize-1)] bytes of the file, etc.
        ///
        ///    The parameter ?segment= when it's not present, means that the entire file will
        ///     be downloaded in a single HTTP request.
        /// </remarks>
        /// <param name="organizationName">The organizationName where the repository exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="revisionGuid">The revision unique identifier</param>
        /// <param name="segment">Download segment</param>
        [ProducesResponseType(typeof(FileStreamResult), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [Produces("application/octet-stream",
            "application/json",
            Type = typeof(FileStreamResult))]
        [HttpGet("organizations/{organizationName}/workspaces/{workspaceGuid}/content/{revisionGuid:guid}")]
        public IActionResult GetFileContent(string organizationName,
            Guid workspaceGuid, Guid revisionGuid,
            [FromQuery(Name = "segment")] long? segment)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                // The revision is resolved inside the workspace's repository. An unknown revision
                // also gets 404, the same status as an unknown workspace.
                RevisionInfo revisionInfo = GetRevisionInfoFromGuid.Get(
                    organizationName, repId, revisionGuid,
                    authenticatedSeid, plasticMethodCall);

                if (revisionInfo == null)
                    return NotFound();

                // Directory revisions have no content to return. This check comes before tracking,
                // so rejected requests are not counted.
                if (revisionInfo.Type == EnumRevisionType.enDirectory)
                {
                    return BuildProblemResult.FromBadRequestMessage(
                        "A directory revision content cannot be read.");
                }

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspaces get file", string.Empty);

                // Empty revisions return an empty stream before the segment is looked at. For a
                // zero-byte file, any segment value, even a negative or huge one, gets 200 with no
                // body, and the organization id lookup below never runs.
                if(revisionInfo.Size == 0)
                {
                    return new FileStreamResult(
                        Stream.Null, "application/octet-stream");
                }

                // The numeric id is looked up from the name only after the empty-file shortcut. An
                // empty organization name goes through this lookup as well.
                uint organizationId = Codice.CM.Server.Organizations.GetOrganizationIdFromName(
                    Codice.CM.Server.Organizations.GetIfConfigured(),
                    organizationName);

                // Without a segment the whole content is produced through
                // RevisionContentResult.Build. With one, the result is built directly and the
                // segment number is passed in.
                if (!segment.HasValue)
                {
                    return RevisionContentResult.Build(organizationId,
                        repId, revisionInfo,
                        null,
                        RevisionContentResult.ContentDisposition.Attachment,
                        string.Empty,
                        null,
                        authenticatedSeid);
                }

                // Each segment is bounded here as 4194304 bytes wide, so segment n starts at byte
                // n * 4194304. For a 10,000,000-byte file, segments 0, 1 and 2 pass (2 * 4194304 =
                // 8388608, which is below 10,000,000). Segment 3 starts at 12582912, which is at
                // or past the size, so it gets 404. A negative segment also gets 404 rather than
                // 400.
                if ((segment.Value < 0) ||
                    ((segment.Value * 4194304L) >= revisionInfo.Size))
                    return NotFound();

                return new RevisionContentResult(
                    organizationId,
                    repId,
                    revisionInfo.Id,
                    revisionInfo.Size,
                    revisionInfo.Hash,
                    null,
                    null,
                    segment,
                    null,
                    RevisionContentResult.ContentDisposition.Attachment,
                    string.Empty,
                    null,
                    authenticatedSeid);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>POST /api/v1/workspaces/{workspaceGuid}/checkversion</c>
        /// </summary>
        /// <remarks>Checks a list of files if the specified version is the current</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="request">The encoded list of files for check version</param>
        [ProducesResponseType(typeof(CheckVersionResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpPost("workspaces/{workspaceGuid}/checkversion")]
        public IActionResult CheckVersion(Guid workspaceGuid, [FromBody] CheckVersionRequest request)
        {
            return this.CheckVersion(string.Empty, workspaceGuid, request);
        }

        /// <summary>
        ///    <c>POST /api/v1/organizations/organizationName/workspaces/{workspaceGuid}/checkversion</c>
        /// </summary>
        /// <remarks>Checks a list of files if the specified version is the current</remarks>
        /// <param name="organizationName">The organizationName where the repository exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="request">The encoded list of files for check version</param>
        [ProducesResponseType(typeof(CheckVersionResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpPost("organizations/{organizationName}/workspaces/{workspaceGuid}/checkversion")]
        public IActionResult CheckVersion(string organizationName, Guid workspaceGuid, [FromBody] CheckVersionRequest request)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspaces check version", string.Empty);

                // Versions are compared against the head changeset of the main branch, which is
                // read on every request.
                BranchInfo mainBranchInfo = WorkspaceQuery.GetMainBranch(
                    organizationName, repId,
                    authenticatedSeid, plasticMethodCall);

                CheckVersionResponse response = WebAdmin.WorkspaceApi.Controllers.CheckVersion.Check(
                    organizationName, repId, mainBranchInfo.Changeset,
                    request.Files,
                    authenticatedSeid, plasticMethodCall);

                return Ok(response);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>POST /api/v1/workspaces/{workspaceGuid}/content/{uploadId}[?segment={segment}][&isLast={true|false}]</c>
        /// </summary>
        /// <remarks>
        ///    Upload file binary data.
        ///
        ///    In order to upload a whole file, no segment value needs to be used:
        ///      /workspace/{workspaceGuid}/content/{uploadId}
        ///    In order to uploda a file in chunks, the Server.MaxFileTransferSize value
        ///     has to be read through the /serverconfigurations API and the file cut into
        ///     chunks of that size.
        ///    ?segment={segment} is a segment number (increasing from zero)
        ///      ?segment=0 is the first segment in the file
        ///      ?segment=1 is the second segment in the file, etc.
        ///    ?isLast={true|false} is the last segment of the file, in which case the Web WebApi
        ///     will proceed to add the item
        ///      ?isLast=true is the last segment in the file (can be combined with any ?segment={segment})
        ///      ?isLast=false (or not present) means this is an intermediate segment in the file
        /// </remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="uploadId">The unique ID given to the upload session</param>
        /// <param name="segment">The segment number in the file, being the first segment in the file segment=0</param>
        /// <param name="isLastSegment">Identifies whether this is the last segment or not</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [BinaryContent]
        [HttpPost("workspaces/{workspaceGuid}/content/{uploadId:guid}")]
        public IActionResult UploadFileSegment(Guid workspaceGuid, Guid uploadId,
           [FromQuery] ulong? segment, [FromQuery] bool? isLastSegment)
        {
            // The query keys bound here are "segment" and "isLastSegment", taken from the
            // parameter names, because FromQuery sets no Name on them.
            return UploadFileSegment(string.Empty, workspaceGuid, uploadId,
                segment, isLastSegment);
        }

        /// <summary>
        ///    <c>POST /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/content/{uploadId}[?segment={segment}][&isLast={true|false}]</c>
        /// </summary>
        /// <remarks>
        ///    Upload file binary data.
        ///
        ///    In order to upload a whole file, no segment value needs to be used:
        ///      /workspace/{workspaceGuid}/content/{uploadId}
        ///    In order to uploda a file in chunks, the Server.MaxFileTransferSize value
        ///     has to be read through the /serverconfigurations API and the file cut into
        ///     chunks of that size.
        ///    ?segment={segment} is a segment number (increasing from zero)
        ///      ?segment=0 is the first segment in the file
        ///      ?segment=1 is the second segment in the file, etc.
        ///    ?isLast={true|false} is the last segment of the file, in which case the Web WebApi
        ///     will proceed to add the item
        ///      ?isLast=true is the last segment in the file (can be combined with any ?segment={segment})
        ///      ?isLast=false (or not present) means this is an intermediate segment in the file
        /// </remarks>
        /// <param name="organizationName">The organizationName where the repository exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="uploadId">The unique ID given to the upload session</param>
        /// <param name="segment">The segment number in the file, being the first segment in the file segment=0</param>
        /// <param name="isLastSegment">Identifies whether this is the last segment or not</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [BinaryContent]
        [HttpPost("organizations/{organizationName}/workspaces/{workspaceGuid}/content/{uploadId:guid}")]
        public IActionResult UploadFileSegment(string organizationName,
            Guid workspaceGuid, Guid uploadId,
            [FromQuery] ulong? segment, [FromQuery] bool? isLastSegment)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid, authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                // A request without a Content-Length header, such as a chunked one, arrives here
                // as 0. That 0 is what ValidateSegmentSize and both store calls receive.
                long contentLength = HttpContext.Request.ContentLength.GetValueOrDefault();

                // Size validation comes before the digest is read and before tracking, so a
                // rejected size records no usage event.
                if (!ValidateSegmentSize.TryValidateSegmentSize(contentLength,
                        segment, isLastSegment, out IActionResult validateSegmentResult))
                    return validateSegmentResult;

                // The digest is taken from the request headers and handed to the store calls. When
                // they reject the data, the client gets the invalid checksum message below.
                HashInfo payloadHash = GetContentDigest.FromHeaders(HttpContext.Request.Headers);

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    !segment.HasValue ? "workspaces upload file" : "workspaces upload file segment", string.Empty);

                // A request counts as a whole-file upload when no segment is given, or when
                // segment 0 is also flagged as the last one. For example,
                // ?segment=0&isLastSegment=true goes to TryStoreFile. ?segment=0 alone, or
                // ?segment=0&isLastSegment=false, goes to TryStoreSegment as the first of several
                // parts.
                bool isFileUpload =
                    !segment.HasValue ||
                    ((segment.Value == 0) &&
                     isLastSegment.HasValue &&
                     isLastSegment.Value);

                if (isFileUpload)
                {
                    int hashResult = UploadFile.TryStoreFile(organizationName, repId, uploadId,
                        HttpContext.Request.Body, contentLength, payloadHash,
                        false,
                        authenticatedSeid, plasticMethodCall);

                    // Only -1 is answered as a checksum failure; any other value from TryStoreFile
                    // is answered with 200.
                    if (hashResult == -1)
                        return BuildProblemResult.FromBadRequestMessage("Not valid checksum for data.");

                    return Ok();
                }

                // Here segment always has a value, because the no-segment case was sent to
                // TryStoreFile above, so the 0 default never applies. A missing isLastSegment is
                // read as false, which makes this an intermediate part. Only the boolean result
                // chooses between 200 and 400; the out value is not examined.
                if (!UploadFile.TryStoreSegment(organizationName, repId, uploadId,
                        segment.GetValueOrDefault(0), isLastSegment.GetValueOrDefault(false),
                        HttpContext.Request.Body, (int)contentLength, payloadHash, HashInfo.Empty,
                        false,
                        authenticatedSeid, plasticMethodCall, out int hResult))
                    return BuildProblemResult.FromBadRequestMessage("Not valid checksum for data.");

                return Ok();
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>POST /api/v1/workspaces/{workspaceGuid}/save</c>
        /// </summary>
        /// <remarks>Adds (saves) a file on a workspace</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="saveRequest">The request file details</param>
        [ProducesResponseType(typeof(SaveItemResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpPost("workspaces/{workspaceGuid}/save")]
        public IActionResult Save(Guid workspaceGuid, [FromBody] SaveItemRequest saveRequest)
        {
            return Save(string.Empty, workspaceGuid, saveRequest);
        }

        /// <summary>
        ///    <c>POST /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/save</c>
        /// </summary>
        /// <remarks>Adds (saves) a file on a workspace</remarks>
        /// <param name="organizationName">The organizationName where the repository exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="saveRequest">The request file details</param>
        [ProducesResponseType(typeof(SaveItemResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpPost("organizations/{organizationName}/workspaces/{workspaceGuid}/save")]
        public IActionResult Save(string organizationName, Guid workspaceGuid, [FromBody] SaveItemRequest saveRequest)
        {
            try
            {
                // All body validation here runs before authentication. A malformed request
                // therefore gets 400 even from a caller who would otherwise get 401. A null or
                // empty Files list is rejected outright.
                if (saveRequest.Files == null ||
                    saveRequest.Files.Count == 0)
                    return BuildProblemResult.FromBadRequestMessage("No items were specified in the request");

                foreach (SaveItemRequest.File fileToSave in saveRequest.Files)
                {
                    if (fileToSave == null)
                        return BuildProblemResult.FromBadRequestMessage("File cannot be null");

                    // Each path is replaced with its validated form, so SaveFile only ever sees
                    // paths that passed TryValidateWriteTarget. The first invalid entry ends the
                    // request before anything is saved.
                    if (!ValidateItemPath.TryValidateWriteTarget(
                            fileToSave.Path, out string validatedPath, out string validationError))
                        return BuildProblemResult.FromBadRequestMessage(validationError);

                    fileToSave.Path = validatedPath;
                }

                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspaces save items", string.Empty);

                // Saves are applied against the main branch, whose id and head changeset are
                // handed to SaveFile.
                BranchInfo mainBranchInfo = WorkspaceQuery.GetMainBranch(
                    organizationName, repId,
                    authenticatedSeid, plasticMethodCall);

                return SaveFile.Save(
                    organizationName, repId,
                    mainBranchInfo.Id, mainBranchInfo.Changeset,
                    saveRequest.Files, saveRequest.IgnoreCase,
                    authenticatedSeid, plasticMethodCall);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>POST /api/v1/workspaces/{workspaceGuid}/delete</c>
        /// </summary>
        /// <remarks>Deletes items from a workspace</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="deleteRequest">The items to delete</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpPost("workspaces/{workspaceGuid}/delete")]
        public IActionResult Delete(Guid workspaceGuid, [FromBody] DeleteRequest deleteRequest)
        {
            return Delete(string.Empty, workspaceGuid, deleteRequest);
        }

        /// <summary>
        ///    <c>POST /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/delete</c>
        /// </summary>
        /// <remarks>Deletes items from a workspace</remarks>
        /// <param name="organizationName">The organizationName where the repository exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="deleteRequest">The items to delete</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [Consumes("application/json")]
        [HttpPost("organizations/{organizationName}/workspaces/{workspaceGuid}/delete")]
        public IActionResult Delete(string organizationName,
            Guid workspaceGuid, [FromBody] DeleteRequest deleteRequest)
        {
            try
            {
                // As in Save, the items are validated before authentication, so an empty or
                // malformed list gets 400 without credentials being checked.
                if (deleteRequest.Items == null ||
                    deleteRequest.Items.Count == 0)
                    return BuildProblemResult.FromBadRequestMessage("No items were specified in the request");

                foreach (DeleteRequest.Item wsItemToDelete in deleteRequest.Items)
                {
                    if (wsItemToDelete == null)
                        return BuildProblemResult.FromBadRequestMessage("Item cannot be null");

                    // Each path is replaced with its validated form. The first invalid entry ends
                    // the request before anything is deleted.
                    if (!ValidateItemPath.TryValidateWriteTarget(
                            wsItemToDelete.Path, out string validatedPath, out string validationError))
                        return BuildProblemResult.FromBadRequestMessage(validationError);

                    wsItemToDelete.Path = validatedPath;
                }

                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspaces delete items", string.Empty);

                BranchInfo mainBranchInfo = WorkspaceQuery.GetMainBranch(
                    organizationName, repId,
                    authenticatedSeid, plasticMethodCall);

                // Like saving, deletion is applied relative to the main branch and its head
                // changeset.
                return DeleteItem.DeleteOnWorkspace(
                    organizationName, repId,
                    mainBranchInfo.Id, mainBranchInfo.Changeset,
                    deleteRequest.Items, deleteRequest.IgnoreCase,
                    authenticatedSeid, plasticMethodCall);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>POST /api/v1/workspaces/{workspaceGuid}/move</c>
        /// </summary>
        /// <remarks>Renames or moves items from a workspace</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="moveRequest">The items to move</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpPost("workspaces/{workspaceGuid}/move")]
        public IActionResult Move(Guid workspaceGuid, [FromBody] MoveRequest moveRequest)
        {
            return Move(string.Empty, workspaceGuid, moveRequest);
        }

        /// <summary>
        ///    <c>POST /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/move</c>
        /// </summary>
        /// <remarks>Renames or moves items from a workspace</remarks>
        /// <param name="organizationName">The organizationName where the repository exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="moveRequest">The items to move</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpPost("organizations/{organizationName}/workspaces/{workspaceGuid}/move")]
        public IActionResult Move(string organizationName,
            Guid workspaceGuid, [FromBody] MoveRequest moveRequest)
        {
            try
            {
                if (moveRequest.Items == null ||
                    moveRequest.Items.Count == 0)
                    return BuildProblemResult.FromBadRequestMessage("No items were specified in the request");

                foreach (MovedPathItem wsItemToMove in moveRequest.Items)
                {
                    if (wsItemToMove == null)
                        return BuildProblemResult.FromBadRequestMessage("Item cannot be null");

                    // Both paths are required. When both are missing the message says so;
                    // otherwise it quotes the path that is present, so the client can tell which
                    // entry failed.
                    if (string.IsNullOrEmpty(wsItemToMove.SourcePath))
                    {
                        if (string.IsNullOrEmpty(wsItemToMove.DestinationPath))
                        {
                            return BuildProblemResult.FromBadRequestMessage(
                                $"Missing srcPath and dstPath for item");
                        }

                        return BuildProblemResult.FromBadRequestMessage(
                            $"Missing srcPath for dstPath '{wsItemToMove.DestinationPath}'");
                    }

                    if (string.IsNullOrEmpty(wsItemToMove.DestinationPath))
                    {
                        return BuildProblemResult.FromBadRequestMessage(
                            $"Missing dstPath for srcPath '{wsItemToMove.SourcePath}'");
                    }

                    // Source and destination are validated separately, and the error is prefixed
                    // with the field name so the client knows which side was rejected.
                    if (!ValidateItemPath.TryValidateWriteTarget(
                            wsItemToMove.SourcePath, out string validatedSourcePath, out string sourceValidationError))
                        return BuildProblemResult.FromBadRequestMessage("Invalid srcPath: " + sourceValidationError);

                    if (!ValidateItemPath.TryValidateWriteTarget(
                            wsItemToMove.DestinationPath, out string validatedDestinationPath, out string destinationValidationError))
                        return BuildProblemResult.FromBadRequestMessage("Invalid dstPath: " + destinationValidationError);

                    // Both normalized paths are written back before the containment check, so the
                    // check compares the same forms that MoveOnWorkspace later receives.
                    wsItemToMove.SourcePath = validatedSourcePath;
                    wsItemToMove.DestinationPath = validatedDestinationPath;

                    // A move of an item into its own subtree is rejected before any move runs. The
                    // comparison gets the request's IgnoreCase flag, the same flag later passed to
                    // MoveOnWorkspace, so both steps match paths the same way.
                    if (ValidateItemPath.IsDestinationInsideSource(
                            wsItemToMove.SourcePath, wsItemToMove.DestinationPath, moveRequest.IgnoreCase))
                    {
                        return BuildProblemResult.FromBadRequestMessage(
                            $"Item '{wsItemToMove.SourcePath}' cannot be moved " +
                            $"inside itself '{wsItemToMove.DestinationPath}'");
                    }
                }

                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspaces move items", string.Empty);

                // MoveOnWorkspace returns nothing, so a failed move can reach the client only as
                // an exception through the catch below.
                MoveItems.MoveOnWorkspace(
                    organizationName, repId, moveRequest.Items, moveRequest.IgnoreCase,
                    authenticatedSeid, plasticMethodCall);

                return Ok();
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>POST /api/v1/workspaces/{workspaceGuid}/mkdir</c>
        /// </summary>
        /// <remarks>Creates directories and its missing parents</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="createDirRequest">The directories to create</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpPost("workspaces/{workspaceGuid}/mkdir")]
        public IActionResult CreateDir(Guid workspaceGuid, [FromBody] CreateDirRequest createDirRequest)
        {
            return CreateDir(string.Empty, workspaceGuid, createDirRequest);
        }

        /// <summary>
        ///    <c>POST /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/mkdir</c>
        /// </summary>
        /// <remarks>Creates directories and its missing parents</remarks>
        /// <param name="organizationName">The organizationName where the repository exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="createDirRequest">The directories to create</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpPost("organizations/{organizationName}/workspaces/{workspaceGuid}/mkdir")]
        public IActionResult CreateDir(string organizationName, Guid workspaceGuid, [FromBody] CreateDirRequest createDirRequest)
        {
            try
            {
                if (createDirRequest.Dirs == null ||
                    createDirRequest.Dirs.Count == 0)
                    return BuildProblemResult.FromBadRequestMessage("No items were specified in the request");

                // An index loop is used because each entry is replaced in the list with its
                // validated form, which a foreach cannot do. A null entry is not rejected here; it
                // is handed to TryValidateWriteTarget like any other.
                for (int i=0; i< createDirRequest.Dirs.Count; i++)
                {
                    if (!ValidateItemPath.TryValidateWriteTarget(
                            createDirRequest.Dirs[i], out string validatedPath, out string validationError))
                        return BuildProblemResult.FromBadRequestMessage(validationError);

                    createDirRequest.Dirs[i] = validatedPath;
                }

                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspaces mkdir", string.Empty);

                // Create returns nothing, so 200 is sent unless it throws.
                CreateDirs.Create(
                    organizationName, repId,
                    createDirRequest,
                    authenticatedSeid, plasticMethodCall);

                return Ok();
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>POST /api/v1/workspaces</c>
        /// </summary>
        /// <remarks>Create new workspaces</remarks>
        /// <param name="createRequest">Workspaces to create</param>
        [ProducesResponseType(typeof(CreateWorkspaceResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [Consumes("application/json")]
        [HttpPost("workspaces")]
        public IActionResult CreateWorkspace([FromBody] CreateWorkspaceRequest createRequest)
        {
            return this.CreateWorkspace(string.Empty, createRequest);
        }

        /// <summary>
        ///    <c>POST /api/v1/organizations/{organizationName}/workspaces</c>
        /// </summary>
        /// <remarks>Create new workspaces</remarks>
        /// <param name="organizationName">The organizationName where the workspaces are created</param>
        /// <param name="createRequest">Workspaces to create</param>
        [ProducesResponseType(typeof(CreateWorkspaceResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [Consumes("application/json")]
        [HttpPost("organizations/{organizationName}/workspaces")]
        public IActionResult CreateWorkspace(string organizationName, [FromBody] CreateWorkspaceRequest createRequest)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                // A Guid.Empty project is treated like no project and skips the lookup. Any other
                // project guid must resolve for this caller, and failure is answered with 400
                // rather than 404, since the target of the request is the new workspace.
                if (createRequest.ProjectGuid.HasValue)
                {
                    if (createRequest.ProjectGuid.Value != Guid.Empty)
                    {
                        RepId projectRepId = GetRepIdFromGuid.Get(
                            organizationName, createRequest.ProjectGuid.Value,
                            authenticatedSeid, plasticMethodCall);

                        if (projectRepId.Equals(RepId.Invalid))
                            return BuildProblemResult.FromBadRequestMessage(
                                $"Workspace project '{createRequest.ProjectGuid}' doesn't exist.");
                    }
                }

                // A missing name is built from the caller's identity with "@" replaced by "_at_".
                // Identity data "a@b" gives "a_at_b_Personal".
                if (string.IsNullOrEmpty(createRequest.Name))
                {
                    createRequest.Name = authenticatedSeid.Data.Replace("@", "_at_") + "_Personal";
                }

                // This check runs after the default name is set, so a generated name is checked
                // too. A caller who sent no name can still get this 400 if their identity data
                // contains one of these characters.
                if (createRequest.Name.IndexOfAny(InvalidChars.ForRepositoryNames) != -1)
                {
                    return BuildProblemResult.FromBadRequestMessage(
                        "Workspace name cannot contain any of the following characters: " +
                        string.Join(',', InvalidChars.ForRepositoryNames));
                }

                // The connection is optional. When present, server, repository and branch are all
                // required, and only its Name may be left out, falling back to the target
                // repository name.
                if (createRequest.UvcsConnection != null)
                {
                    if (string.IsNullOrEmpty(createRequest.UvcsConnection.TargetServer))
                    {
                        return BuildProblemResult.FromBadRequestMessage(
                            "UVCS connection target server is missing");
                    }

                    if (string.IsNullOrEmpty(createRequest.UvcsConnection.TargetRepositoryName))
                    {
                        return BuildProblemResult.FromBadRequestMessage(
                            "UVCS connection target repository name is missing");
                    }

                    if (string.IsNullOrEmpty(createRequest.UvcsConnection.TargetBranchName))
                    {
                        return BuildProblemResult.FromBadRequestMessage(
                            "UVCS connection target branch name is missing");
                    }

                    if (string.IsNullOrEmpty(createRequest.UvcsConnection.Name))
                    {
                        // default name
                        createRequest.UvcsConnection.Name = createRequest.UvcsConnection.TargetRepositoryName;
                    }
                }

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "create workspace", string.Empty);

                // No existing workspace is looked up on this path, so unlike the other endpoints
                // there is no 404 outcome.
                CreateWorkspaceResponse response = WebAdmin.WorkspaceApi.Controllers.CreateWorkspace.Create(
                    organizationName, createRequest,
                    authenticatedSeid, plasticMethodCall);

                return Ok(response);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>GET /api/v1/workspaces?offset=10&limit=20</c>
        /// </summary>
        /// <remarks>Get workspaces for the authenticated user</remarks>
        /// <param name="offset">The requested offset. If not specified, the default value 0 is used</param>
        /// <param name="limit">The requested limit (the maximum number of elements to be returned)</param>
        [ProducesResponseType(typeof(WorkspacesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [HttpGet("workspaces")]
        public IActionResult GetWorkspaces(
            [FromQuery] int? offset, [FromQuery] int? limit)
        {
            // This route always asks for OnlyShared workspaces. Only the organization route lets
            // the caller choose include.
            return GetWorkspaces(string.Empty, offset, limit,
                FindWorkspacesIncludeType.OnlyShared);
        }

        /// <summary>
        ///    <c>GET /api/v1/organizations/{organizationName}/workspaces?offset=10&limit=20</c>
        /// </summary>
        /// <remarks>Get workspaces for the authenticated user</remarks>
        /// <param name="organizationName">The organization name where the workspaces belong</param>
        /// <param name="offset">The requested offset. If not specified, the default value 0 is used</param>
        /// <param name="limit">The requested limit (the maximum number of elements to be returned)</param>
        /// <param name="include">The kind of the workspaces to be included. Default is OnlyShared</param>
        [ProducesResponseType(typeof(WorkspacesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [HttpGet("organizations/{organizationName}/workspaces")]
        public IActionResult GetWorkspaces(string organizationName,
            [FromQuery] int? offset, [FromQuery] int? limit,
            [FromQuery] FindWorkspacesIncludeType? include = FindWorkspacesIncludeType.OnlyShared)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                // An offset of 0 is allowed, but a limit of 0 is not. Absent values reach
                // FindWorkspaces as null, leaving their defaults to it.
                if (offset.HasValue)
                {
                    if (offset < 0)
                        return BuildProblemResult.FromBadRequestMessage("Offset cannot be negative.");
                }

                if (limit.HasValue)
                {
                    if (limit <= 0)
                        return BuildProblemResult.FromBadRequestMessage("Limit must be bigger than zero.");
                }

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "get user workspaces", string.Empty);

                WorkspacesResponse response = FindWorkspaces.ForUser(
                    organizationName, authenticatedSeid,
                    offset, limit, include, plasticMethodCall);

                return Ok(response);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>GET /api/v1/workspaces/{workspaceGuid}</c>
        /// </summary>
        /// <remarks>Gets the workspace details</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        [ProducesResponseType(typeof(WorkspaceResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [HttpGet("workspaces/{workspaceGuid}")]
        public IActionResult GetWorkspace(Guid workspaceGuid)
        {
            return GetWorkspace(string.Empty, workspaceGuid);
        }

        /// <summary>
        ///    <c>GET /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}</c>
        /// </summary>
        /// <remarks>Gets the workspace details</remarks>
        /// <param name="organizationName">The organizationName where the repository exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        [ProducesResponseType(typeof(WorkspaceResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [HttpGet("organizations/{organizationName}/workspaces/{workspaceGuid}")]
        public IActionResult GetWorkspace(string organizationName, Guid workspaceGuid)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId workspaceRepId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (workspaceRepId.Equals(RepId.Invalid))
                    return NotFound();

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "get workspace", string.Empty);

                // 404 can come from two places: the guid did not resolve, or it resolved but
                // FindWorkspaces returns no entry for this user.
                WorkspaceResponse response = FindWorkspaces.ForUserAndWorkspaceRepId(
                    organizationName, authenticatedSeid,
                    workspaceRepId, plasticMethodCall);

                if (response == null)
                    return NotFound();

                return Ok(response);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>GET /api/v1/workspaces/{workspaceGuid}/version</c>
        /// </summary>
        /// <remarks>Gets the workspace version</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        [ProducesResponseType(typeof(WorkspaceVersionResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [HttpGet("workspaces/{workspaceGuid}/version")]
        public IActionResult GetWorkspaceVersion(Guid workspaceGuid)
        {
            return GetWorkspaceVersion(string.Empty, workspaceGuid);
        }

        /// <summary>
        ///    <c>GET /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/version</c>
        /// </summary>
        /// <remarks>Gets the workspace version</remarks>
        /// <param name="organizationName">The organizationName that the workspace belongs to</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        [ProducesResponseType(typeof(WorkspaceVersionResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [HttpGet("organizations/{organizationName}/workspaces/{workspaceGuid}/version")]
        public IActionResult GetWorkspaceVersion(string organizationName, Guid workspaceGuid)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId workspaceRepId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (workspaceRepId.Equals(RepId.Invalid))
                    return NotFound();

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "get workspace version", string.Empty);

                return Ok(WorkspaceVersion.Get(
                    organizationName, workspaceRepId,
                    authenticatedSeid, plasticMethodCall));
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>DELETE /api/v1/workspaces/{workspaceGuid}</c>
        /// </summary>
        /// <remarks>Deletes the target workspace</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        [ProducesResponseType(typeof(void), StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpDelete("workspaces/{workspaceGuid:guid}")]
        public IActionResult DeleteWorkspace(Guid workspaceGuid)
        {
            return this.DeleteWorkspace(string.Empty, workspaceGuid);
        }

        /// <summary>
        ///    <c>DELETE /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}</c>
        /// </summary>
        /// <remarks>Deletes the target workspace</remarks>
        /// <param name="organizationName">The organizationName where the workspace exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        [ProducesResponseType(typeof(void), StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpDelete("organizations/{organizationName}/workspaces/{workspaceGuid:guid}")]
        public IActionResult DeleteWorkspace(string organizationName, Guid workspaceGuid)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspace delete", string.Empty);

                WebAdmin.WorkspaceApi.Controllers.DeleteWorkspace.ByRepId(
                    organizationName, repId,
                    authenticatedSeid, plasticMethodCall);

                // Success is 204 with no body, while the other write endpoints answer 200.
                return NoContent();
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>POST /api/v1/workspaces/{workspaceGuid}/shares</c>
        /// </summary>
        /// <remarks>Share items from a specific workspace</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="shareRequest">The request data</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status409Conflict)]
        [Consumes("application/json")]
        [HttpPost("workspaces/{workspaceGuid:guid}/shares")]
        public IActionResult ShareWorkspace(Guid workspaceGuid, [FromBody] ShareRequest shareRequest)
        {
            return ShareWorkspace(string.Empty, workspaceGuid, shareRequest);
        }

        /// <summary>
        ///    <c>POST /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/shares</c>
        /// </summary>
        /// <remarks>Share items from a specific workspace</remarks>
        /// <param name="organizationName">The organizationName where the workspace exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="shareRequest">The request data</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status409Conflict)]
        [Consumes("application/json")]
        [HttpPost("organizations/{organizationName}/workspaces/{workspaceGuid:guid}/shares")]
        public IActionResult ShareWorkspace(string organizationName,
            Guid workspaceGuid, [FromBody] ShareRequest shareRequest)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                // The share name is optional and is checked only when given, using the same
                // character set as workspace names.
                if (!string.IsNullOrEmpty(shareRequest.Name))
                {
                    if (shareRequest.Name.IndexOfAny(InvalidChars.ForRepositoryNames) != -1)
                    {
                        return BuildProblemResult.FromBadRequestMessage(
                            "Name cannot contain any of the following characters: " +
                            string.Join(',', InvalidChars.ForRepositoryNames));
                    }
                }

                // The single User and the Users list are merged and deduplicated. When neither
                // holds a name the request fails.
                List<string> rawUsersToShare = GetAllUsersFromRequest(shareRequest.User, shareRequest.Users);
                if (rawUsersToShare.Count == 0)
                {
                    return BuildProblemResult.FromBadRequestMessage("Missing users to share with.");
                }

                List<SEID> seidList = new List<SEID>(rawUsersToShare.Count);
                // Every user is resolved before anything is shared. The first unknown name ends
                // the request with 400, and no user in the list is shared with.
                foreach(string rawUser in rawUsersToShare)
                {
                    SEID userSeid = Share.GetUserSeid(organizationName, rawUser);

                    if (userSeid == null)
                        return BuildProblemResult.FromBadRequestMessage(
                            $"Unknown user '{rawUser}'.");

                    seidList.Add(userSeid);
                }

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspace share", string.Empty);

                // SharedItemIds is passed on as received; this method makes no check on it.
                Share.ShareWorkspace(
                    organizationName, repId,
                    shareRequest.Name, seidList,
                    shareRequest.SharedItemIds,
                    authenticatedSeid,
                    plasticMethodCall);

                return Ok();
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>Delete /api/v1/workspaces/{workspaceGuid}/shares</c>
        /// </summary>
        /// <remarks>Delete a previous shared workspace to the users in the request</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="deleteRequest">The users the specific workspace will be removed</param>        
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status409Conflict)]
        [Consumes("application/json")]
        [HttpDelete("workspaces/{workspaceGuid:guid}/shares")]
        public IActionResult DeleteWorkspaceShare(Guid workspaceGuid, [FromBody] DeleteShareRequest deleteRequest)
        {
            return DeleteWorkspaceShare(string.Empty, workspaceGuid, deleteRequest);
        }

        /// <summary>
        ///    <c>Delete /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/shares</c>
        /// </summary>
        /// <remarks>Delete a previous shared workspace to the users in the request</remarks>
        /// <param name="organizationName">The organizationName where the workspace exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="deleteRequest">The users the specific workspace will be removed</param>        
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status409Conflict)]
        [Consumes("application/json")]
        [HttpDelete("organizations/{organizationName}/workspaces/{workspaceGuid:guid}/shares")]
        public IActionResult DeleteWorkspaceShare(string organizationName,
            Guid workspaceGuid, [FromBody] DeleteShareRequest deleteRequest)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();


                List<string> rawUsersToUnshare = GetAllUsersFromRequest(deleteRequest.User, deleteRequest.Users);
                if (rawUsersToUnshare.Count == 0)
                {
                    return BuildProblemResult.FromBadRequestMessage("Users are missing.");
                }

                List<SEID> seidList = new List<SEID>(rawUsersToUnshare.Count);
                // Unknown users do not fail this request, so a misspelled name gets no 400 here,
                // unlike when sharing. No name check is made on this path either.
                foreach (string rawUser in rawUsersToUnshare)
                {
                    SEID userSeid = Share.GetUserSeid(organizationName, rawUser);
                    if(userSeid == null)
                    {
                        // In UVCS even a wrong user can be deleted from a sharing list as long as it exists
                        // in that specific list
                        userSeid = new SEID(rawUser, false);
                    }

                    seidList.Add(userSeid);
                }

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "delete workspace share", string.Empty);

                Share.DeleteWorkspaceShare(organizationName, repId, seidList,
                    deleteRequest.SharedItemIds, authenticatedSeid, plasticMethodCall);

                return Ok();
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Merges the single-user and multi-user fields of a share request into one list. The list
        /// is empty only when User is null or empty and Users is null or empty, and both callers
        /// answer that case with 400.
        /// </summary>
        private static List<string> GetAllUsersFromRequest(string user, List<string> users)
        {
            // When Users is not null, result is the request's own list, so the Add below also
            // changes the request object passed in.
            List<string> result = users ?? new List<string>(1);

            if (!string.IsNullOrEmpty(user))
            {
                // The single User is appended after the list entries: users ["a", "b"] and user
                // "c" give ["a", "b", "c"].
                result.Add(user);
            }

            // remove duplicates
            if (result.Count > 1)
            {
                // Distinct keeps first occurrences in order and uses default string equality,
                // which is case-sensitive. ["a", "b", "a"] plus user "b" gives ["a", "b"], while
                // "Alice" and "alice" both stay. ToList makes a new list, so the request's list is
                // not touched after this point. With one entry or none there is nothing to remove,
                // so the call is skipped.
                result = result.Distinct().ToList();
            }

            return result;
        }

        /// <summary>
        ///    <c>POST /api/v1/workspaces/{workspaceGuid}/checkin</c>
        /// </summary>
        /// <remarks>Checkin a list of files (paths) from a workspace</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="checkInRequest">The items paths to check in</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status409Conflict)]
        [Consumes("application/json")]
        [HttpPost("workspaces/{workspaceGuid}/checkin")]
        public IActionResult CheckIn(Guid workspaceGuid, [FromBody] CheckInRequest checkInRequest)
        {
            return CheckIn(string.Empty, workspaceGuid, checkInRequest);
        }

        /// <summary>
        ///    <c>POST /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/checkin</c>
        /// </summary>
        /// <remarks>Checkin a list of files (paths) from a workspace</remarks>
        /// <param name="organizationName">The organizationName where the workspace exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="checkInRequest">The items paths to check in</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status409Conflict)]
        [Consumes("application/json")]
        [HttpPost("organizations/{organizationName}/workspaces/{workspaceGuid}/checkin")]
        public IActionResult CheckIn(string organizationName,
            Guid workspaceGuid, [FromBody] CheckInRequest checkInRequest)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();
                
                // Here the items are checked after authentication and the workspace lookup. An
                // unknown workspace therefore gets 404 before an empty item list gets 400.
                // CheckOut checks in the other order.
                if (checkInRequest.Items == null || checkInRequest.Items.Count == 0)
                    return BuildProblemResult.FromBadRequestMessage("Missing items to check in.");

                // A single null or empty path anywhere in the list rejects the whole request.
                if (checkInRequest.Items.Any(string.IsNullOrEmpty))
                    return BuildProblemResult.FromBadRequestMessage("Empty path is not allowed.");

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspaces checkin", string.Empty);

                return UvcsCheckin.Checkin(organizationName, repId, checkInRequest.Items, checkInRequest.Comment,
                    checkInRequest.StatusIgnoreCase, authenticatedSeid, plasticMethodCall);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>POST /api/v1/workspaces/{workspaceGuid}/checkout</c>
        /// </summary>
        /// <remarks>Checkout a list of files (paths) from a workspace</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="checkOutRequest">The items paths to check out</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpPost("workspaces/{workspaceGuid}/checkout")]
        public IActionResult CheckOut(Guid workspaceGuid, [FromBody] CheckOutRequest checkOutRequest)
        {
            return CheckOut(string.Empty, workspaceGuid, checkOutRequest);
        }

        /// <summary>
        ///    <c>POST /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/checkout</c>
        /// </summary>
        /// <remarks>Checkout a list of files (paths) from a workspace</remarks>
        /// <param name="organizationName">The organizationName where the workspace exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="checkOutRequest">The items paths to check out</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpPost("organizations/{organizationName}/workspaces/{workspaceGuid}/checkout")]
        public IActionResult CheckOut(string organizationName,
            Guid workspaceGuid, [FromBody] CheckOutRequest checkOutRequest)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                // The items are checked before authentication, so an empty list or an empty path
                // gets 400 even without credentials. CheckIn does the opposite.
                if (checkOutRequest.Items == null || checkOutRequest.Items.Count == 0)
                    return BuildProblemResult.FromBadRequestMessage("Missing items to checkout.");

                if (checkOutRequest.Items.Any(string.IsNullOrEmpty))
                    return BuildProblemResult.FromBadRequestMessage("Empty path is not allowed.");

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            
                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspaces checkout", string.Empty);

                return UvcsCheckout.Checkout(organizationName, repId, checkOutRequest.Items,
                    checkOutRequest.IgnoreCase, authenticatedSeid, plasticMethodCall);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>GET /api/v1/workspaces/{workspaceGuid}/status?filter={filter}&ignoreCase=bool</c>
        /// </summary>
        /// <remarks>Gets the checked out changes from a workspace</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="changeTypeFilter">The change type of the checked out changes to get (all if null)</param>
        /// <param name="bIgnoreCase">Specifies if the query will ignore case when finding status</param>
        [ProducesResponseType(typeof(StatusResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpGet("workspaces/{workspaceGuid}/status")]
        public IActionResult GetStatus(Guid workspaceGuid, [FromQuery(Name = "filter")] StatusChangeType? changeTypeFilter, [FromQuery(Name = "ignoreCase")] bool bIgnoreCase = false)
        {
            return GetStatus(string.Empty, workspaceGuid, changeTypeFilter, bIgnoreCase);
        }

        /// <summary>
        ///    <c>GET /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/status?filter={filter}&ignoreCase=bool</c>
        /// </summary>
        /// <remarks>Gets the checked out changes from a workspace</remarks>
        /// <param name="organizationName">The organizationName where the workspace exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="changeTypeFilter">The change type of the checked out changes to get (all if null)</param>
        /// <param name="bIgnoreCase">Specifies if the query will ignore case when finding status</param>
        [ProducesResponseType(typeof(StatusResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpGet("organizations/{organizationName}/workspaces/{workspaceGuid}/status")]
        public IActionResult GetStatus(string organizationName, Guid workspaceGuid, [FromQuery(Name = "filter")] StatusChangeType? changeTypeFilter, [FromQuery(Name = "ignoreCase")] bool bIgnoreCase = false)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspaces status", string.Empty);

                // A null filter is passed on unchanged, which the route docs describe as all
                // change types.
                var response = GetWorkspaceStatus.Get(organizationName, repId, changeTypeFilter, bIgnoreCase,
                    authenticatedSeid, plasticMethodCall);
                return Ok(response);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>GET /api/v1/workspaces/{workspaceGuid}/update?bIgnoreCase=bool</c>
        /// </summary>
        /// <remarks>Gets an incoming changes list for a given workspace</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="bIgnoreCase">Specifies if the query will ignore case when finding status</param>
        [ProducesResponseType(typeof(IncomingChangesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpGet("workspaces/{workspaceGuid}/update")]
        public IActionResult GetIncomingChanges(Guid workspaceGuid, [FromQuery(Name = "ignoreCase")] bool bIgnoreCase = false)
        {
            // The query key is "ignoreCase", set by the FromQuery Name, and not the parameter
            // name. When absent it is false. GET on this path only lists incoming changes, while
            // POST on the same path runs the update.
            return GetIncomingChanges(string.Empty, workspaceGuid, bIgnoreCase);
        }

        /// <summary>
        ///    <c>GET /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/update?bIgnoreCase=bool</c>
        /// </summary>
        /// <remarks>Gets an incoming changes list for a given workspace</remarks>
        /// <param name="organizationName">The organizationName where the workspace exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="bIgnoreCase">Specifies if the query will ignore case when finding status</param>
        [ProducesResponseType(typeof(IncomingChangesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpGet("organizations/{organizationName}/workspaces/{workspaceGuid}/update")]
        public IActionResult GetIncomingChanges(string organizationName, Guid workspaceGuid, [FromQuery(Name = "ignoreCase")] bool bIgnoreCase = false)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspaces incoming changes", string.Empty);

                return GetUvcsIncomingChanges.Get(
                    organizationName, repId,
                    bIgnoreCase,
                    authenticatedSeid, plasticMethodCall);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        ///    <c>POST /api/v1/workspaces/{workspaceGuid}/update</c>
        /// </summary>
        /// <remarks>Updates a given workspace last changeset or to a concrete one</remarks>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="updateRequest">The update request params (changeset and merge type)</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpPost("workspaces/{workspaceGuid}/update")]
        public IActionResult Update(Guid workspaceGuid, [FromBody] UpdateRequest updateRequest)
        {
            return Update(string.Empty, workspaceGuid, updateRequest);
        }

        /// <summary>
        ///    <c>POST /api/v1/organizations/{organizationName}/workspaces/{workspaceGuid}/update</c>
        /// </summary>
        /// <remarks>Updates a given workspace last changeset or to a concrete one</remarks>
        /// <param name="organizationName">The organizationName where the workspace exists</param>
        /// <param name="workspaceGuid">The workspace unique identifier</param>
        /// <param name="updateRequest">The update request params (changeset and merge type)</param>
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [Consumes("application/json")]
        [HttpPost("organizations/{organizationName}/workspaces/{workspaceGuid}/update")]
        public IActionResult Update(string organizationName, Guid workspaceGuid, [FromBody] UpdateRequest updateRequest)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall plasticMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID authenticatedSeid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);

                if (authenticatedSeid == null)
                    return Unauthorized();

                // Conflicts are checked after authentication but before the workspace lookup, and
                // a null list means there are none. Each conflict needs a path and an explicit
                // resolution. The first bad one stops the request before any update runs.
                if (updateRequest.FileConflicts != null)
                {
                    foreach (var fileConflict in updateRequest.FileConflicts)
                    {
                        if (string.IsNullOrEmpty(fileConflict.Path))
                        {
                            return BuildProblemResult.FromBadRequestMessage(
                                "File conflict path cannot be empty.");
                        }

                        if (!fileConflict.Resolution.HasValue)
                        {
                            return BuildProblemResult.FromBadRequestMessage(
                                $"Missing resolution for file conflict '{fileConflict.Path}'.");
                        }
                    }
                }

                RepId repId = GetRepIdFromGuid.Get(
                    organizationName, workspaceGuid,
                    authenticatedSeid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return NotFound();

                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName, authenticatedSeid,
                    "workspaces update", string.Empty);

                return UvcsUpdate.Update(
                    organizationName, repId,
                    updateRequest, authenticatedSeid, plasticMethodCall);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// Assigned only in the constructor.
        /// </summary>
        readonly WebAdmin.WebApi.Controllers.IAuthenticateRequest mAuthenticateRequest;
    }
}
