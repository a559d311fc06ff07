/*
 * Serves merge rule CRUD for one organization under the CloudApi area and passes each request on
 * to the static MergeRulesControl. Every action runs in the same order: log the request, reject an
 * invalid model state, read the PlasticMethodCall stored in HttpContext, authenticate the caller
 * for the route organization with it, and only then call MergeRulesControl. The first six actions
 * answer with HTTP status results such as 400, 401, 201, 204 or ProblemDetails.
 * GetOrganizationMergeRules and SaveOrganizationMergeRules instead wrap every outcome in a JSON
 * ErrorResponse. Exceptions are logged through CloudApiLog, and their message is returned to the
 * client.
 */
using System;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

using Codice.CM.Server.ReadOnly;
using PlasticPipe.Server;
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Controllers;
using Codice.CM.Server.MergeRules;

namespace WebAdmin.CloudApi.Controllers
{
    [Area("CloudApi")]
    public class MergeRulesController : Controller
    {
        /// <summary>
        /// Both dependencies are injected. mRequestAuthentication gates every action, while
        /// mOrganizationIsInReadonlyMode is consulted only by SaveOrganizationMergeRules.
        /// </summary>
        public MergeRulesController(
            IAuthenticatePlasticCloudRequest requestAuthentication,
            IOrganizationIsInReadonlyMode organizationIsInReadonlyMode)
        {
            mRequestAuthentication = requestAuthentication;
            mOrganizationIsInReadonlyMode = organizationIsInReadonlyMode;
        }

        [HttpGet]
        public IActionResult GetOne(
            [FromRoute] string organization,
            [FromRoute] int id)
        {
            // The request is logged before the try block, so it is recorded even when validation,
            // authentication or the lookup fails later.
            CloudApiLog.Request(organization, "MergeRulesController.GetOne");

            try
            {
                // Model binding has already run, so an id that fails to bind as an int shows up
                // here as an invalid model state and is answered with 400 and an InvalidInput
                // body.
                if (!ModelState.IsValid)
                    return BadRequest(BuildInvalidRequestErrorResponse(ModelState));

                // The call object is read back from HttpContext, where it was stored for this
                // request, and is handed to authentication so the token check is tied to this
                // call.
                PlasticMethodCall call =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                // Authentication comes after model validation, so a malformed request gets 400
                // before its token is ever looked at.
                if (!mRequestAuthentication.FromContextForOrganization(HttpContext, organization, call))
                    return Unauthorized(new ErrorResponse("Unauthorized", "Invalid token"));

                return Json(MergeRulesControl.GetOne(organization, id));
            }
            catch (Exception e)
            {
                CloudApiLog.Exception(e, "MergeRulesController.GetOne");
                // Any failure, including one thrown inside MergeRulesControl, becomes a
                // ProblemDetails response that carries only the exception message.
                return Problem(e.Message);
            }
        }

        [HttpGet]
        public IActionResult GetAll(
            [FromRoute] string organization)
        {
            CloudApiLog.Request(organization, "MergeRulesController.GetAll");

            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(BuildInvalidRequestErrorResponse(ModelState));

                PlasticMethodCall call =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(HttpContext, organization, call))
                    return Unauthorized(new ErrorResponse("Unauthorized", "Invalid token"));

                return Json(MergeRulesControl.GetAll(organization));
            }
            catch (Exception e)
            {
                CloudApiLog.Exception(e, "MergeRulesController.GetAll");
                return Problem(e.Message);
            }
        }

        [HttpPost]
        public IActionResult Create(
            [FromRoute] string organization,
            [FromBody] CreateMergeRuleRequest createMergeRuleRequest)
        {
            CloudApiLog.Request(organization, "MergeRulesController.Create");

            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(BuildInvalidRequestErrorResponse(ModelState));

                PlasticMethodCall call =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(HttpContext, organization, call))
                    return Unauthorized(new ErrorResponse("Unauthorized", "Invalid token"));

                // The rule returned by Create is used rather than the request body, so the
                // response carries the Id that Create assigned.
                MergeRule mergeRule = MergeRulesControl.Create(
                    organization, createMergeRuleRequest.MergeRule);

                // The anonymous object supplies route values for GetOne. Its member is named Id,
                // which matches the id route parameter because route value keys compare
                // case-insensitively, so the Location header points at the new rule.
                return CreatedAtAction("GetOne", new { organization, mergeRule.Id }, mergeRule);
            }
            catch (Exception e)
            {
                CloudApiLog.Exception(e, "MergeRulesController.Create");
                return Problem(e.Message);
            }
        }

        /// <summary>
        /// Works as an upsert: it updates the rule with the route id when Edit succeeds, and
        /// otherwise creates a new rule from the same body.
        /// </summary>
        [HttpPut]
        public IActionResult Edit(
            [FromRoute] string organization,
            [FromRoute] int id,
            [FromBody] EditMergeRuleRequest editMergeRuleRequest)
        {
            CloudApiLog.Request(organization, "MergeRulesController.Edit");

            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(BuildInvalidRequestErrorResponse(ModelState));

                PlasticMethodCall call =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(HttpContext, organization, call))
                    return Unauthorized(new ErrorResponse("Unauthorized", "Invalid token"));

                // The rule from the body is reused as the response object when the edit succeeds.
                MergeRule mergeRule = editMergeRuleRequest.MergeRule;

                if (MergeRulesControl.Edit(
                    organization, id, mergeRule))
                {
                    // Overwrites whatever Id the body carried, so the reply always names the route
                    // id; for example, a body Id of 0 with route id 12 returns Id 12.
                    mergeRule.Id = id;
                    return Json(mergeRule);
                }

                // The fallback rule gets its Id from Create, and that Id need not equal the route
                // id. CreatedAtAction then points the client at the new Id.
                MergeRule newCreatedMergeRule = MergeRulesControl.Create(
                    organization, editMergeRuleRequest.MergeRule);

                return CreatedAtAction("GetOne", new { organization, newCreatedMergeRule.Id }, newCreatedMergeRule);
            }
            catch (Exception e)
            {
                CloudApiLog.Exception(e, "MergeRulesController.Edit");
                return Problem(e.Message);
            }
        }

        [HttpDelete]
        public IActionResult DeleteOne(
            [FromRoute] string organization,
            [FromRoute] int id)
        {
            CloudApiLog.Request(organization, "MergeRulesController.DeleteOne");

            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(BuildInvalidRequestErrorResponse(ModelState));

                PlasticMethodCall call =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(HttpContext, organization, call))
                    return Unauthorized(new ErrorResponse("Unauthorized", "Invalid token"));

                MergeRulesControl.DeleteOne(organization, id);
                // DeleteOne's outcome is not inspected, so the response is 204 No Content whenever
                // no exception is thrown.
                return NoContent();
            }
            catch (Exception e)
            {
                CloudApiLog.Exception(e, "MergeRulesController.DeleteOne");
                return Problem(e.Message);
            }
        }

        /// <summary>
        /// ids binds from repeated query values, so ?ids=3&amp;ids=5 becomes [3, 5].
        /// </summary>
        [HttpDelete]
        public IActionResult DeleteMany(
            [FromRoute] string organization,
            [FromQuery] int[] ids)
        {
            CloudApiLog.Request(organization, "MergeRulesController.DeleteMany");

            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(BuildInvalidRequestErrorResponse(ModelState));

                PlasticMethodCall call =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(HttpContext, organization, call))
                    return Unauthorized(new ErrorResponse("Unauthorized", "Invalid token"));

                // Whatever DeleteMany returns is wrapped as the deleted property of the JSON body.
                return Json(new { deleted = MergeRulesControl.DeleteMany(organization, ids) });
            }
            catch (Exception e)
            {
                CloudApiLog.Exception(e, "MergeRulesController.DeleteMany");
                return Problem(e.Message);
            }
        }

        /// <summary>
        /// This action and SaveOrganizationMergeRules report validation, authentication and
        /// exception outcomes as a JSON ErrorResponse through Json(). The HTTP status therefore
        /// stays at the JsonResult default, and callers must read the error fields to tell failure
        /// from success.
        /// </summary>
        [HttpGet]
        public IActionResult GetOrganizationMergeRules(
            [FromRoute] string organization)
        {
            CloudApiLog.Request(organization, "GetOrganizationMergeRules");

            try
            {
                if (!ModelState.IsValid)
                    return Json(
                        BuildInvalidRequestErrorResponse(ModelState));

                PlasticMethodCall call =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(HttpContext, organization, call))
                    return Json(new
                            ErrorResponse(
                                "Unauthorized",
                                "Invalid token"));

                return Json(MergeRulesControl.GetRules(organization));
            }
            catch (Exception e)
            {
                CloudApiLog.Exception(e, "GetOrganizationMergeRules");
                return Json(new
                        ErrorResponse(
                            "ApiError",
                            e.Message));
            }
        }

        [HttpPost]
        public IActionResult SaveOrganizationMergeRules(
            [FromRoute] string organization,
            [FromBody] SaveMergeRulesRequest rules)
        {
            CloudApiLog.Request(organization, "SaveOrganizationMergeRules");

            // The null check runs before the try block, model validation and authentication, so a
            // missing body gets InvalidInput even from an unauthenticated caller.
            if (rules == null)
                return Json(
                    new ErrorResponse(
                        "InvalidInput",
                        "New merge rules object was null"));

            try
            {
                if (!ModelState.IsValid)
                    return Json(
                        BuildInvalidRequestErrorResponse(ModelState));

                PlasticMethodCall call =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(HttpContext, organization, call))
                    return Json(new
                            ErrorResponse(
                                "Unauthorized",
                                "Invalid token"));

                // The read-only check follows authentication, so only an authenticated caller
                // learns that the organization is read-only. The out value is discarded.
                if (mOrganizationIsInReadonlyMode.IsInReadonlyMode(
                    organization, out _))
                    return Json(new
                        ErrorResponse(
                            "OrganizationInReadOnlyMode",
                            "Organization '" + organization + "' is in read-only mode and does not accept changes " +
                            "in the merge rules at the moment"));

                // Rules are saved only after every check above has passed.
                MergeRulesControl.SaveRules(organization, rules.MergeRules);

                // A parameterless ErrorResponse is the success reply, which keeps one response
                // shape for both success and failure.
                return Json(new ErrorResponse());
            }
            catch (Exception e)
            {
                CloudApiLog.Exception(e, "SaveOrganizationMergeRules");
                return Json(new
                    ErrorResponse(
                        "ApiError",
                        e.Message));
            }
        }

        /// <summary>
        /// Builds the InvalidInput response used by the first eight actions, with a message taken
        /// from Errors.GetErrorMessageFromModel.
        /// </summary>
        static ErrorResponse BuildInvalidRequestErrorResponse(ModelStateDictionary modelState)
        {
            string message =
                "Invalid request: " +
                Errors.GetErrorMessageFromModel(modelState);

            // The message is built first, so this model-level entry under the empty key is not
            // part of its own text. The entry stays on the caller's ModelState.
            modelState.AddModelError("", message);

            return new ErrorResponse("InvalidInput", message);
        }

        readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
        readonly IOrganizationIsInReadonlyMode mOrganizationIsInReadonlyMode;
    }
}
