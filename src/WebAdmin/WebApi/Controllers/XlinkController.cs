using System;
using PlasticPipe.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Controllers.Queries;
using Codice.CM.Common;
using System.IO;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Handles the xlink requests.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/octet-stream", "application/json", Type = typeof(FileStreamResult))]
    public class XlinkController : ControllerBase
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public XlinkController(
            IRepositoriesQuery repositoriesQuery, 
            IXlinkQuery xlinkQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mXlinkQuery = xlinkQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Returns the file located in the path of a changeset, inside a xlink folder.
        /// This operations deletes the response file after serving it.
        /// </summary>
        /// <remarks>
        /// Example URL: http://localhost/plastic/api/v1/repos/repo1/xlinks/1000/en/assets/{file-path}.png
        /// </remarks>
        /// <param name="repoName">The repository name.</param>
        /// <param name="changesetId">The changeset id (reserved word int).</param>
        /// <param name="path">The path to the file.</param>
        /// <returns>The file located in the path of a changeset, inside a xlink folder.</returns>
        /// <response code="200">A file from a xlinked changeset is returned.</response>
        /// <response code="404">Not found. Either the repository does not exist or the client has no permission to access it.</response>
        /// <response code="401">The authentication failed.</response> 
        [DeleteResponseFile]
        [HttpGet("repos/{repoName}/xlinks/{changesetId:int}/{*path}")]
        [ProducesResponseType(200, Type = typeof(FileStreamResult))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetData(
            [FromRoute]string repoName, 
            [FromRoute]int changesetId, 
            [FromRoute]string path)
        {
            // An empty organization name selects the route without an organization.
            return GetData(string.Empty, repoName, changesetId, path); 
        }

        /// <summary>
        /// Returns the file located in the path of a changeset, inside a xlink folder.
        /// This operations deletes the response file after serving it.
        /// </summary>
        /// <remarks>
        /// Example URL: http://localhost/plastic/api/v1/organizations/org1/repos/repo1/xlinks/1000/en/assets/{file-path}.png
        /// </remarks>
        /// <param name="orgName">The name of the organization.</param>
        /// <param name="repoName">The repository name.</param>
        /// <param name="changesetId">The changeset id (reserved word int).</param>
        /// <param name="path">The path to the file.</param>
        /// <returns>The file located in the path of a changeset, inside a xlink folder.</returns>
        /// <response code="200">A file from a xlinked changeset is returned.</response>
        /// <response code="404">Not found. Either the repository does not exist or the client has no permission to access it.</response>
        /// <response code="401">The authentication failed.</response> 
        [DeleteResponseFile]
        [HttpGet("organizations/{orgName}/repos/{repoName}/xlinks/{changesetId:int}/{*path}")]
        [ProducesResponseType(200, Type = typeof(FileStreamResult))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetData(
            [FromRoute]string orgName,
            [FromRoute]string repoName, 
            [FromRoute]int changesetId, 
            [FromRoute]string path)
        {
            try
            {
                // A null route value is treated as "no organization", as in the other controllers.
                if (orgName == null)
                    orgName = string.Empty;

                PlasticMethodCall methodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                // The caller must be authenticated before the repository name is resolved, so
                // anonymous requests never reach the repository lookup.
                SEID caller_seid = mAuthenticateRequest.Authenticate(HttpContext,
                    orgName, methodCall);
                if (caller_seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // The repository id is resolved with the caller's SEID. RepId.Invalid is the only
                // result mapped to 404.
                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, caller_seid, methodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The catch-all route value arrives without a leading slash, so one is prepended.
                // For example, "en/assets/logo.png" becomes "/en/assets/logo.png".
                Stream stream = mXlinkQuery.GetXlinkData(
                    orgName, repId, changesetId, "/" + path, caller_seid, methodCall);

                // A null stream means the path is absent from that changeset. It is reported as
                // 400, not 404.
                if (stream == null)
                    return Errors.BuildBadRequestError(
                        "The path {0} cannot be found in the changeset {1}", "/" + path, changesetId);

                // The content type is always octet-stream, whatever the file extension.
                // FileStreamResult disposes the stream once the response body has been written.
                FileStreamResult fileStreamResult = new FileStreamResult(
                    stream, "application/octet-stream");

                return fileStreamResult;
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IXlinkQuery mXlinkQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
