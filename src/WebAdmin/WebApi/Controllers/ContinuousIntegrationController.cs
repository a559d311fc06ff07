/*
 * Lets API clients launch a continuous integration plan and poll its status through the CI plug
 * service obtained from ServiceGarage. Each action first authenticates the request to a SEID and
 * answers with the token error when that fails. Launching returns an execution id. The status
 * actions take that id with the CI name and plan path and report whether the run finished and
 * succeeded. The older name-based status route forwards to the path-based one.
 */
using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.Devops;
using PlasticPipe.PlasticProtocol.Messages;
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
    public class ContinuousIntegrationController : ControllerBase
    {
        public ContinuousIntegrationController(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// The catch-all {*planPath} keeps slashes in the plan path, so a nested plan path binds as
        /// one value.
        /// </summary>
        [HttpPost("ci/{ciName}/{*planPath}")]
        [ProducesResponseType(200, Type = typeof(SingleResponse))]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<IActionResult> LaunchPlan(
            [FromRoute] string ciName,
            [FromRoute] string planPath,
            [FromBody] LaunchPlanRequest request)
        {
            try
            {
                // Unlike the status action, this uses the Try variant. When a method call is
                // stored, it is switched to PlasticMethods.InternalReadOnly before authentication;
                // otherwise Authenticate receives whatever the Try call assigned to methodCall.
                PlasticMethodCall methodCall;
                if (PlasticMethodCallHttpContextStorage.TryGetPlasticMethodCallFromHttContext(HttpContext, out methodCall))
                    methodCall.UpdateMethod(PlasticMethods.InternalReadOnly);

                SEID currentSEID = mAuthenticateRequest.Authenticate(
                       HttpContext, string.Empty, methodCall);

                if (currentSEID == null)
                    return Errors.BuildInvalidApiTokenError();

                // The plug service receives the object spec, comment and properties from the body
                // and returns the execution id that is sent back as Value.
                string executionId = await GetContinuousIntegrationPlugService().LaunchPlan(
                    ciName, planPath, request.ObjectSpec, request.Comment, request.Properties);

                SingleResponse response = new()
                {
                    Value = executionId
                };

                return Ok(response);
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        [Obsolete("Use GetStatusOfPlanPath instead")]
        [HttpGet("ci/{ciName}/{planName}/{executionId}")]
        [ProducesResponseType(200, Type = typeof(GetPlanStatusResponse))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<IActionResult> GetStatusOfPlanName(
            [FromRoute] string ciName,
            [FromRoute] string planName,
            [FromRoute] string executionId)
        {
            // Forwards with planName as the plan path. The arguments follow GetStatusOfPlanPath's
            // order, executionId before planPath, not this route's order of planName then
            // executionId.
            return await GetStatusOfPlanPath(ciName, executionId, planName);
        }

        [HttpGet("ci/{ciName}/{executionId}/plan/{*planPath}")]
        [ProducesResponseType(200, Type = typeof(GetPlanStatusResponse))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<IActionResult> GetStatusOfPlanPath(
            [FromRoute] string ciName,
            [FromRoute] string executionId,
            [FromRoute] string planPath)
        {
            try
            {
                PlasticMethodCall methodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID currentSEID = mAuthenticateRequest.Authenticate(
                       HttpContext, string.Empty, methodCall);

                if (currentSEID == null)
                    return Errors.BuildInvalidApiTokenError();

                // A null status is answered as a bad request naming the execution id and plan, not
                // as a 404.
                PlanStatus planStatus = await GetContinuousIntegrationPlugService().GetPlanStatus(
                    ciName, planPath, executionId);

                if (planStatus == null)
                    return Errors.BuildBadRequestError("The execution id {0} for plan '{1}' was not found", 
                        executionId, planPath);

                // Only these three fields of PlanStatus are exposed to clients.
                GetPlanStatusResponse response = new()
                {
                    IsFinished = planStatus.IsFinished,
                    Succeeded = planStatus.Succeeded,
                    Explanation = planStatus.Explanation
                };

                return Ok(response);
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        /// <summary>
        /// Fetched from ServiceGarage with argument 0 on every call instead of being cached.
        /// </summary>
        static IContinuousIntegrationPlugService GetContinuousIntegrationPlugService()
        {
            return ServiceGarage.Get().GetContinuousIntegrationService(0);
        }

        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
