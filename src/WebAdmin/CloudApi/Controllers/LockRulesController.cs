/*
 * Serves a GET and a POST endpoint for the lock rules of an organization named in the route. Both
 * actions log the request, check model state, authenticate the caller for that organization, and
 * then delegate to LockRulesControl. Errors are returned as an ErrorResponse body through Json
 * without setting a status code, so callers must read the error code in the body. A successful
 * update returns an ErrorResponse built with no arguments.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Server.ReadOnly;
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Controllers;

namespace WebAdmin.CloudApi.Controllers
{
    [Area("CloudApi")]
    public class LockRulesController : Controller
    {
        public LockRulesController(
            IAuthenticatePlasticCloudRequest requestAuthentication,
            IRepositoriesQuery repositoriesQuery,
            IOrganizationIsInReadonlyMode organizationIsInReadonlyMode)
        {
            mRequestAuthentication = requestAuthentication;
            mRepositoriesQuery = repositoriesQuery;
            mOrganizationIsInReadonlyMode = organizationIsInReadonlyMode;
        }

        [HttpGet]
        public IActionResult GetOrganizationLockRules([FromRoute] string organization)
        {
            CloudApiLog.Request(organization, "GetOrganizationLockRules");

            try
            {
                // This check is inside the try, so any exception it raises is reported as ApiError
                // like the others.
                if (!ModelState.IsValid)
                    return Json(new ErrorResponse(
                        "InvalidInput", "Invalid request"));

                var methodCall =
                    PlasticMethodCallHttpContextStorage.
                        GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(
                        HttpContext, organization, methodCall))
                    return Json(new ErrorResponse(
                        "Unauthorized", "Invalid token"));

                // On success the lock rules response object is returned directly, not wrapped in
                // ErrorResponse.
                return Json(LockRulesControl.GetOrganizationRules(
                    organization, mRepositoriesQuery, methodCall));
            }
            catch (Exception ex)
            {
                // Any exception, whether from authentication, the repository query or storage,
                // becomes an ApiError body carrying the exception message.
                CloudApiLog.Exception(ex, "GetOrganizationLockRules");
                return Json(new ErrorResponse("ApiError", ex.Message));
            }
        }

        [HttpPost]
        public IActionResult UpdateOrganizationLockRules(
            [FromRoute] string organization,
            [FromBody] UpdateLockRulesRequest rules)
        {
            CloudApiLog.Request(organization, "UpdateOrganizationLockRules");

            // This runs before the try and before authentication, so a missing body is reported
            // even to an unauthenticated caller.
            if (rules == null)
                return Json(new ErrorResponse("InvalidInput",
                    "New lock rules object was null"));

            try
            {
                if (!ModelState.IsValid)
                    return Json(new ErrorResponse(
                        "InvalidInput", "Invalid request"));

                var methodCall =
                    PlasticMethodCallHttpContextStorage.
                        GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(
                        HttpContext, organization, methodCall))
                    return Json(new ErrorResponse(
                        "Unauthorized", "Invalid token"));

                // Writes are refused while the organization is read-only, and the reason from the
                // out parameter is discarded.
                if (mOrganizationIsInReadonlyMode.IsInReadonlyMode(
                        organization, out ReadonlyReason _))
                {
                    return Json(new ErrorResponse(
                        "OrganizationInReadOnlyMode",
                        $"Organization '{organization}' is in read-only mode and does not accept changes in the lock rules at the moment"));
                }

                // A null, empty or whitespace-only name targets the "*" entry, which the GET
                // action reports as GlobalRules. For example, Name "  " with Rules "x" sets the
                // global rules to "x".
                if (string.IsNullOrWhiteSpace(rules.Name))
                {
                    LockRulesControl.SetRepositoryRules(organization, "*", rules.Rules);

                    return Json(new ErrorResponse());
                }

                LockRulesControl.SetRepositoryRules(organization, rules.Name, rules.Rules);

                return Json(new ErrorResponse());
            }
            catch (Exception ex)
            {
                CloudApiLog.Exception(ex, "UpdateOrganizationLockRules");
                return Json(new ErrorResponse("ApiError", ex.Message));
            }
        }

        /// <summary>
        /// All three are set once from the constructor.
        /// </summary>
        readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IOrganizationIsInReadonlyMode mOrganizationIsInReadonlyMode;
    }
}
