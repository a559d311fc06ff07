using System.Security;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;

using WebAdmin.CloudApi.Controllers;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// There is no [Authorize] attribute here. Every action authenticates through
    /// IAuthenticateRequest itself and returns 401 when no session comes back.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Route("api/v1/triggers")]
    public class TriggersController : ControllerBase
    {
        readonly ITriggersQuery mTriggersQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;

        public TriggersController(
            ITriggersQuery triggersQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mTriggersQuery = triggersQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Returns all the triggers for the given organization
        /// </summary>
        /// <param name="repositoryType">The repository type to filter.</param>
        [HttpGet]
        public IActionResult GetAll([FromQuery] string repositoryType = null)
        {
            var methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            // Every action passes an empty organization name to both authentication and the
            // trigger queries.
            var orgName = string.Empty;
            var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);
            if (seid == null) return Unauthorized();

            // repositoryType defaults to null, and whether null parses is left to TryParse. On
            // failure the raw text is echoed in the message.
            if (!WebAdmin.CloudApi.Controllers.Triggers.ParseRepositoryType.TryParse(repositoryType, out RepositoryType repoType))
                return BuildProblemResult.FromBadRequestMessage("Invalid repository type: " + repositoryType);

            var triggerModels = TriggersControl.GetAll(orgName, repoType, mTriggersQuery, methodCall, seid);
            return Ok(triggerModels);
        }

        /// <summary>
        /// Create triggers 
        /// </summary>
        /// <param name="request">Trigger data</param>
        /// <returns>A collection of created <see cref="TriggerModel"/></returns>
        /// <response code="201">The triggers created</response>
        /// <response code="400">If a validation error has occurred or the limit of triggers was reached</response>
        [HttpPost]
        public IActionResult CreateMany([FromBody] ManyTriggerRequest request)
        {
            var methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            var orgName = string.Empty;
            var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);
            if (seid == null) return Unauthorized();

            // Validation runs before anything is created. Its result, once produced, is returned
            // unchanged.
            if (CloudApi.Controllers.TriggersControllerV2.TryGetCreateManyValidationError(orgName, request, mTriggersQuery, methodCall, seid, out ObjectResult failedResult))
                return failedResult;

            var triggers = TriggersControl.CreateMany(orgName, request, mTriggersQuery, methodCall, seid);
            return Ok(triggers);
        }

        /// <summary>
        /// Delete the specified triggers. 
        /// </summary>
        /// <param name="id">Triggers ids to be deleted </param>
        /// <returns>Information of the performed operation</returns>
        /// <response code="200">Success</response>
        /// <response code="400">If a bad request is made</response>
        /// <response code="401">If the request is not authenticated</response>
        [HttpDelete]
        public IActionResult DeleteMany([FromQuery] long[] id)
        {
            var methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            var orgName = string.Empty;
            var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);
            if (seid == null) return Unauthorized();

            var summary = TriggersControl.DeleteMany(orgName, id, mTriggersQuery, methodCall, seid);
            return Ok(summary);
        }

        /// <summary>
        /// Replace the list of triggers contained in the request.
        /// </summary>
        /// <param name="id">The trigger identifier.</param>
        /// <param name="request">Request containing the replacement collection of triggers.</param>
        /// <returns>Information of the replacement operation performed.</returns>
        /// <response code="200">Success</response>
        /// <response code="400">If a bad request is made</response>
        [HttpPut("{id}")]
        public IActionResult ReplaceMany([FromRoute] long id, [FromBody] ManyTriggerRequest request)
        {
            var methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

            var orgName = string.Empty;
            var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);
            if (seid == null) return Unauthorized();

            // The id is used only for validation. The replacement itself goes through CreateMany,
            // which authenticates and validates the request a second time and supplies the
            // response.
            if (CloudApi.Controllers.TriggersControllerV2.TryGetReplaceManyValidationError(orgName, id, request, mTriggersQuery, methodCall, seid, out ObjectResult failedResult))
                return failedResult;

            return CreateMany(request);
        }
    }
}
