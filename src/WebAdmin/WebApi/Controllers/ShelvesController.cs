/*
 * Exposes a DELETE endpoint that removes a shelve from a named repository. Each request takes its
 * method-call record from the HTTP context and authenticates the API token. It then validates the
 * shelve id and resolves the repository name to an id before handing off to ShelvesControl.Delete.
 * The same method-call record and session identity are passed through each of these steps, and any
 * exception becomes an error response.
 */
using System;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Manages Plastic SCM shelves.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class ShelvesController : ControllerBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShelvesController"/> class.
        /// </summary>
        /// <param name="repositoriesQuery">Repositories Query service.</param>
        /// <param name="authenticateRequest">Authenticate Request</param>
        public ShelvesController(
            IRepositoriesQuery repositoriesQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Delete a shelve by id.
        /// </summary>
        /// <param name="repoName">Repository name.</param>
        /// <param name="shelveId">Shelve identifier.</param>
        /// <returns>Returns an empty <seealso cref="IActionResult"/>.</returns>
        [HttpDelete("repos/{repoName}/shelve/{shelveId:int}")]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Delete(
            [FromRoute] string repoName,
            [FromRoute] int shelveId)
        {
            try
            {
                PlasticMethodCall methodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        HttpContext);

                // A null seid means the token was rejected; otherwise the seid is carried into the
                // repository lookup and the deletion.
                var seid = mAuthenticateRequest.Authenticate(HttpContext, string.Empty, methodCall);

                if (seid == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                // Ids of 1 and below are answered with 400 before any repository lookup. Both 0
                // and negative ids fail this check, and so does 1, which makes 2 the smallest
                // accepted id.
                if (shelveId <= 1)
                {
                    return Errors.BuildBadRequestError(
                        "Shelve {0} is not valid",
                        shelveId);
                }

                RepId repId = mRepositoriesQuery.GetId(repoName, seid, methodCall);

                // RepId.Invalid from the lookup means the name did not resolve, so the request
                // gets 404 and no deletion is attempted.
                if (repId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // Any exception thrown during the deletion is caught below and returned as an
                // error instead of 200.
                ShelvesControl.Delete(repId, shelveId, seid, methodCall);

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Both fields are injected by the constructor and shared by every request this controller
        /// instance handles.
        /// </summary>
        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
