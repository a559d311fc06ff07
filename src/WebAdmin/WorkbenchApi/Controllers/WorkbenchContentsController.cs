/*
 * Serves workbench file contents over HTTP: it issues expiring download links, accepts raw binary
 * uploads and streams revision contents back. Every action runs the same gate first: it normalizes
 * the organization name, reads the per-request PlasticMethodCall, authenticates to a SEID, and
 * resolves the workbench to a RepId before touching any data. GetRevisionUrl and DownloadRevision
 * work as a pair. The link built by the first carries a token signed for a workbench and revision,
 * and the second checks that token. Any exception that escapes an action comes back as a
 * problem-details response.
 */
#pragma warning disable SA1402

using System;
using System.Net.Mime;

using Codice.CM.Common;
using Codice.CM.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using PlasticPipe.Server;
using WebAdmin.Attributes;
using WebAdmin.Controllers;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Controllers.Authentication.Storage;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;

namespace WebAdmin.WorkbenchApi.Controllers
{
    /// <summary>
    /// Two routes reach the same actions: a short one without organization or project segments, and
    /// a long one scoped by organization and project. That is why organizationName and projectGuid
    /// can arrive empty in every action.
    /// </summary>
    [ApiController]
    [Area("WorkbenchApi")]
    [Route("api/v1/workbenches/{workbenchGuid:guid}/contents")]
    [Route("api/v1/organizations/{organizationName}/projects/{projectGuid:guid}/workbenches/{workbenchGuid:guid}/contents")]
    [AreWorkbenchesEnabledSettingFilter]
    [InternalApi]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public class WorkbenchContentsController : ControllerBase
    {
        /// <summary>
        /// Authenticates each request and yields the SEID that every later lookup and permission
        /// check runs under.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;
        /// <summary>
        /// Signs the download tokens that GetRevisionUrl embeds in links and that DownloadRevision
        /// checks through mAuthenticateRequest.
        /// </summary>
        readonly ITokenBuilder mTokenBuilder;

        public WorkbenchContentsController(
            IAuthenticateRequest authenticateRequest,
            ITokenBuilder tokenBuilder)
        {
            mAuthenticateRequest = authenticateRequest;
            mTokenBuilder = tokenBuilder;
        }

        /// <summary>
        /// Checks that the revision exists before signing anything, so a link is never issued for a
        /// revision that cannot be found.
        /// </summary>
        [HttpGet("{revisionGuid:guid}/url")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult GetRevisionUrl(
            [FromRoute] string organizationName,
            [FromRoute] Guid? projectGuid,
            [FromRoute] Guid workbenchGuid,
            [FromRoute] Guid revisionGuid,
            [FromQuery] uint expiration = 900)
        {
            try
            {
                // On the short route there is no organizationName route value, so it is null here.
                // The empty string is passed downstream instead.
                organizationName ??= string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);
                if (seid == null)
                    return Unauthorized();

                // Fails to RepId.Invalid rather than throwing when the workbench cannot be
                // resolved for this user. That case maps to the workbench-specific 404.
                RepId repId = GetWorkbenchRepId.Get(
                    organizationName, projectGuid, workbenchGuid, seid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid,
                    "get workbench content download url");

                RevisionInfo revision = ObjectFinder.FindRevision(
                    organizationName, repId, revisionGuid, seid, plasticMethodCall);

                if (revision == null)
                    return NotFound();

                // Caps the lifetime at 24 * 60 * 60 = 86400 seconds. A request with
                // expiration=100000 gets a one-day link, and with no query value the default is
                // 900 seconds.
                expiration = Math.Min(expiration, 24 * 60 * 60);

                // The workbench and revision GUID strings bound into the token must match the
                // strings DownloadRevision passes to AuthenticateDownload, or the link will be
                // rejected.
                string downloadToken = mTokenBuilder.BuildDownloadToken(
                    organizationName,
                    seid.Data,
                    workbenchGuid.ToString(),
                    revisionGuid.ToString(),
                    SecretToken.Get(),
                    TimeSpan.FromSeconds(expiration));

                // Computed from the capped value, so the reported expiration agrees with the
                // lifetime given to the token.
                DateTimeOffset expirationDate = DateTimeOffset.UtcNow.AddSeconds(expiration);

                return Ok(new WorkbenchContentDownloadUrl
                {
                    Expiration = expirationDate,
                    Url = BuildDownloadUrl(Request, downloadToken)
                });
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// The uploadId segment is optional. Without it the server picks the data id, and with it
        /// the client chooses the id under which the content is stored.
        /// </summary>
        [BinaryContent]
        [HttpPost("{uploadId:guid?}")]
        [Consumes(MediaTypeNames.Application.Octet)]
        [Produces(MediaTypeNames.Application.Json)]
        [ProducesResponseType(typeof(WorkbenchContentUploadResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        public IActionResult UploadContent(
            [FromRoute] string organizationName,
            [FromRoute] Guid? projectGuid,
            [FromRoute] Guid workbenchGuid,
            [FromRoute] Guid? uploadId)
        {
            try
            {
                organizationName ??= string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext, organizationName, plasticMethodCall);
                if (seid == null)
                    return Unauthorized();

                RepId repId = GetWorkbenchRepId.Get(
                    organizationName, projectGuid, workbenchGuid, seid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                // An explicit all-zero GUID is rejected rather than treated as absent, so callers
                // cannot store under Guid.Empty.
                if (uploadId != null)
                {
                    Guid guid = (Guid)uploadId;

                    if (guid.Equals(Guid.Empty))
                        return BuildProblemResult.FromBadRequestMessage("The uploadId cannot be empty.");
                }

                // The upload passes the declared length to the store step, so requests without a
                // Content-Length header, such as chunked bodies, are refused with 400.
                long? length = HttpContext.Request.ContentLength;

                if (length == null)
                    return BuildProblemResult.FromBadRequestMessage(
                        "The Content-Length header is required to upload content.");

                // The digest is read from the request headers and handed to the store step, which
                // compares it against the uploaded bytes.
                HashInfo remoteHash = GetContentDigest.FromHeaders(
                    HttpContext.Request.Headers);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid,
                    "upload workbench content");

                // The id returned to the client is either its own uploadId or this fresh GUID. The
                // client needs it to refer to the stored data later.
                Guid dataId = uploadId ?? Guid.NewGuid();

                // The request body is streamed straight into storage. A return value of -1 signals
                // failure, and that case is reported below as a hash mismatch.
                bool bIsUploadOk = UploadFile.TryStoreFile(
                    organizationName,
                    repId,
                    dataId,
                    HttpContext.Request.Body,
                    (long)length,
                    remoteHash,
                    false,
                    seid,
                    plasticMethodCall) != -1;

                return bIsUploadOk 
                    ? Ok(new WorkbenchContentUploadResponse { DataId = dataId })
                    : BuildProblemResult.FromBadRequestMessage(
                        "Content does not match the provided hash");
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        /// <summary>
        /// HEAD is routed to the same action as GET, so clients can probe a revision through the
        /// same code path.
        /// </summary>
        [HttpGet]
        [HttpHead]
        [Route("{revisionGuid:guid}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status206PartialContent)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult DownloadRevision(
            [FromRoute] string organizationName,
            [FromRoute] Guid? projectGuid,
            [FromRoute] Guid workbenchGuid,
            [FromRoute] Guid revisionGuid,
            [FromQuery] string token)
        {
            try
            {
                organizationName ??= string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);

                // With a token query value, the request is authenticated against the signed link
                // instead of the usual credentials. A browser following a URL from GetRevisionUrl
                // therefore needs no auth header. Without a token, normal authentication applies.
                SEID seid = string.IsNullOrEmpty(token)
                    ? mAuthenticateRequest.Authenticate(HttpContext, organizationName, plasticMethodCall)
                    : mAuthenticateRequest.AuthenticateDownload(
                        HttpContext,
                        organizationName,
                        workbenchGuid.ToString(),
                        revisionGuid.ToString(),
                        token,
                        plasticMethodCall);

                if (seid == null)
                    return Unauthorized();

                RepId repId = GetWorkbenchRepId.Get(
                    organizationName, projectGuid, workbenchGuid, seid, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    seid,
                    "download workbench content");

                RevisionInfo revision = ObjectFinder.FindRevision(
                    organizationName, repId, revisionGuid, seid, plasticMethodCall);

                if (revision == null)
                    return NotFound();

                // The numeric organization id is looked up from the name, because
                // RevisionContentResult addresses content by id.
                uint orgId = Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(), organizationName);

                // Content is served as an attachment. The expiration handed over is taken from the
                // SEID password through the security factory.
                return RevisionContentResult.Build(
                    orgId,
                    repId,
                    revision,
                    null,
                    RevisionContentResult.ContentDisposition.Attachment,
                    string.Empty,
                    SecurityManager.SecurityFactory.GetTokenExpirationDate(seid.Password),
                    seid);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        static string BuildDownloadUrl(HttpRequest request, string token)
        {
            string pathValue = request.Path.Value;
            // Cuts at the last "/url", compared case-insensitively, so only the trailing segment
            // is removed even if "/url" occurs earlier in the path.
            string contentsPath = pathValue.Substring(0,
                pathValue.LastIndexOf("/url", StringComparison.OrdinalIgnoreCase));

            // The token is percent-encoded so that characters like '+', '/' or '=' survive as one
            // query value.
            return $"{request.Scheme}://{request.Host}" +
                   $"{contentsPath}" +
                   $"?token={Uri.EscapeDataString(token)}";
        }
    }
}
