/*
 * Exposes attribute operations over HTTP under api/v1/repos/{repoName}/attributes: reading an
 * attribute's value on a branch, label or changeset, setting that value, and creating an
 * attribute. Each action takes the PlasticMethodCall stored in the HttpContext, authenticates the
 * request to a SEID and resolves the repository name to a RepId. Only then does it call
 * AttributesControl, and each failed step becomes an error response from Errors. Any exception
 * thrown along the way is converted by Errors.BuildExceptionError instead of escaping the action.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.LogWrapper;
using PlasticPipe.Server;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;
using WebAdmin.WebApi.Responses;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class AttributesController : ControllerBase
    {
        /// <summary>
        /// Both collaborators are injected by ASP.NET Core; the controller keeps no other state.
        /// </summary>
        public AttributesController(
            IRepositoriesQuery repositoriesQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// The trailing catch-all {*targetName} lets the target name contain slashes, so a branch
        /// path such as main/task keeps all its segments.
        /// </summary>
        [HttpGet("repos/{repoName}/attributes/{attributeName}/{targetType}/{*targetName}")]
        [ProducesResponseType(200, Type = typeof(SingleResponse))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAttributeValue(
            [FromRoute] string repoName,
            [FromRoute] string attributeName,
            [FromRoute] string targetType,
            [FromRoute] string targetName)
        {
            try
            {
                PlasticMethodCall methodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID currentSEID = mAuthenticateRequest.Authenticate(
                        HttpContext, string.Empty, methodCall);

                // Authentication comes first, so a bad token yields the token error before the
                // repository or target is looked up.
                if (currentSEID == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(repoName, currentSEID, methodCall);
                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // Parsing ignores case, so 'branch', 'Branch' and 'BRANCH' all select
                // AttributeTargetType.Branch.
                if (!Enum.TryParse(targetType, true, out AttributeTargetType objType))
                    return Errors.BuildBadRequestError("The objectType {0} is not supported", targetType);

                // GetObjectId reports a missing target as -1, matched here against NOT_FOUND.
                long objId = AttributesControl.GetObjectId(repId, objType, targetName, currentSEID, methodCall);
                if (objId == NOT_FOUND)
                    return Errors.BuildBadRequestError("The {0} '{1}' was not found", targetType, targetName);

                // Unlike ChangeAttributeValue, this path does not resolve the attribute id first.
                // An empty handler result comes back as an empty Value with status 200.
                SingleResponse response = new()
                {
                    Value = AttributesControl.GetAttributeValueForObject(
                        repId, attributeName, objId, currentSEID, methodCall)
                };

                return Ok(response);
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// Sets an attribute's value on one target named in the body. The attribute is resolved
        /// before the target, so an unknown attribute is reported even when the target is also
        /// unknown.
        /// </summary>
        [HttpPut("repos/{repoName}/attributes/{attributeName}")]
        [ProducesResponseType(200, Type = typeof(void))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult ChangeAttributeValue(
            [FromRoute] string repoName,
            [FromRoute] string attributeName,
            [FromBody] ChangeAttributeRequest request)
        {
            try
            {
                PlasticMethodCall methodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID currentSEID = mAuthenticateRequest.Authenticate(
                        HttpContext, string.Empty, methodCall);

                if (currentSEID == null)
                    return Errors.BuildInvalidApiTokenError();

                // Model validation runs after authentication, so an unauthenticated request with a
                // malformed body still gets the token error.
                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                RepId repId = mRepositoriesQuery.GetId(repoName, currentSEID, methodCall);
                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // A -1 here covers both a missing attribute and a lookup failure that
                // AttributesControl.GetAttribute logged.
                long attId = AttributesControl.GetAttributeId(repId, attributeName, currentSEID, methodCall);
                if (attId == NOT_FOUND)
                    return Errors.BuildBadRequestError("The attribute {0} was not found", attributeName);

                // Here the target type arrives already typed in the request body instead of being
                // parsed from the route.
                long objId = AttributesControl.GetObjectId(repId,
                    request.TargetType, request.TargetName, currentSEID, methodCall);

                if (objId == NOT_FOUND)
                    return Errors.BuildBadRequestError("The {0} '{1}' was not found", 
                        request.TargetType, request.TargetName);

                AttributesControl.SetAttributeValueForObject(
                    repId, attId, objId, request.Value, currentSEID, methodCall);

                // Success returns an empty 200. SetAttributeValueForObject returns nothing, so a
                // failure shows only as an exception, handled below.
                return Ok();
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// Creates an attribute from the body's name and comment in the named repository.
        /// </summary>
        [HttpPost("repos/{repoName}/attributes")]
        [ProducesResponseType(200, Type = typeof(SingleResponse))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult CreateAttribute(
            [FromRoute] string repoName,
            [FromBody] CreateAttributeRequest request)
        {
            try
            {
                PlasticMethodCall methodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID currentSEID = mAuthenticateRequest.Authenticate(
                        HttpContext, string.Empty, methodCall);

                if (currentSEID == null)
                    return Errors.BuildInvalidApiTokenError();

                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                RepId repId = mRepositoriesQuery.GetId(repoName, currentSEID, methodCall);
                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // Value is the bool from AttributesControl.CreateAttribute as text, 'True' or
                // 'False'. The status is 200 either way, so clients must read Value to learn
                // whether the created name matched.
                SingleResponse response = new()
                {
                    Value = AttributesControl.CreateAttribute(
                        repId, request, currentSEID, methodCall).ToString()
                };

                return Ok(response);
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// Mirrors AttributesControl.NOT_FOUND_ID; both must stay -1 for the comparisons above to
        /// work.
        /// </summary>
        const long NOT_FOUND = -1L;

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
