/*
 * Serves the CloudApi calls that read and overwrite an organization's network allow list. Both
 * actions run in the same order: log the request, reject invalid model state, authenticate the
 * caller for the route's organization using the PlasticMethodCall kept in the HttpContext, then
 * call StoreNetworkAllowListService. The update action also checks read-only mode and unifies line
 * endings before it writes. Any exception is logged and answered with an ApiError carrying its
 * message, so callers tell outcomes apart by the reply's code.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Server.AllowList;
using Codice.CM.Server.ReadOnly;
using PlasticPipe.Server;
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    /// <summary>
    /// Reads and replaces an organization's network allow list as raw text. Every outcome, failures
    /// included, is returned through Json as an ErrorResponse or a NetworkAllowListResponse with
    /// status 200.
    /// </summary>
    [Area("CloudApi")]
    public class NetworkAllowListController : Controller
    {
        /// <summary>
        /// Both dependencies are kept for the controller's lifetime. Both actions use
        /// authentication, but only the update uses the read-only check.
        /// </summary>
        public NetworkAllowListController(
            IAuthenticatePlasticCloudRequest requestAuthentication,
            IOrganizationIsInReadonlyMode organizationIsInReadonlyMode)
        {
            mRequestAuthentication = requestAuthentication;
            mOrganizationIsInReadonlyMode = organizationIsInReadonlyMode;
        }

        [HttpGet]
        public IActionResult GetOrganizationNetworkAllowList(
           [FromRoute] string organization)
        {
            // Logging happens before the try block, so a request is recorded even when validation
            // or authentication later rejects it.
            CloudApiLog.Request(organization, "GetOrganizationNetworkAllowList");

            try
            {
                if (!ModelState.IsValid)
                    return Json(
                        new ErrorResponse(
                            "InvalidInput",
                            "Invalid request"));

                // The authentication check below needs this PlasticMethodCall, which is taken from
                // the current HttpContext and passed on unchanged.
                PlasticMethodCall call =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                // If the check against the organization named in the route fails, the request ends
                // with Unauthorized before any allow list is read.
                if (!mRequestAuthentication.FromContextForOrganization(HttpContext, organization, call))
                    return Json(new
                            ErrorResponse(
                                "Unauthorized",
                                "Invalid token"));

                // The stored text is returned in AllowList exactly as read, with no parsing and no
                // line-ending changes.
                string fileContent = StoreNetworkAllowListService.GetInstance().ReadContent(organization);

                return Json(new NetworkAllowListResponse()
                {
                    OrganizationName = organization,
                    AllowList = fileContent
                });
            }
            catch (Exception e)
            {
                // The error code is ApiError whatever the failure was, and the exception's own
                // message goes straight into the reply.
                CloudApiLog.Exception(e, "GetOrganizationNetworkAllowList");
                return Json(new
                        ErrorResponse(
                            "ApiError",
                            e.Message));
            }
        }

        [HttpPost]
        public IActionResult UpdateOrganizationNetworkAllowList(
            [FromRoute] string organization,
            [FromBody] UpdateNetworkAllowListRequest request)
        {
            CloudApiLog.Request(organization, "UpdateOrganizationNetworkAllowList");

            try
            {
                if (!ModelState.IsValid)
                    return Json(
                        new ErrorResponse(
                            "InvalidInput",
                            "Invalid request"));

                PlasticMethodCall call =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                if (!mRequestAuthentication.FromContextForOrganization(HttpContext, organization, call))
                    return Json(new
                            ErrorResponse(
                                "Unauthorized",
                                "Invalid token"));

                // The read-only check comes after authentication, so an unauthenticated caller
                // gets Unauthorized and never learns the organization's mode. The check's second
                // output is discarded.
                if (mOrganizationIsInReadonlyMode.IsInReadonlyMode(
                    organization, out _))
                    return Json(new
                        ErrorResponse(
                            "OrganizationInReadOnlyMode",
                            "Organization '" + organization + "' is in read-only mode and does not accept changes " +
                            "in the network allow list at the moment"));

                // Line endings are unified before storing. "\r\n" must be replaced first so that
                // it becomes one "\n" and not two. Any lone "\r" follows, and then every "\n"
                // becomes Environment.NewLine. Example: "a\r\nb\rc" ends as a, b and c on three
                // lines. A null or empty list is stored as an empty string.
                string content = string.IsNullOrEmpty(request.AllowList) ?
                    string.Empty :
                    request.AllowList
                        .Replace("\r\n", "\n")
                        .Replace("\r", "\n")
                        .Replace("\n", Environment.NewLine);

                // The text is written in one call together with the organization name. An empty
                // string is written when the request's list was null or empty.
                StoreNetworkAllowListService
                    .GetInstance()
                    .WriteContent(
                        organization, content);

                // Success is reported as an ErrorResponse built with no arguments, not as a
                // NetworkAllowListResponse.
                return Json(new ErrorResponse());
            }
            catch (Exception e)
            {
                CloudApiLog.Exception(e, "UpdateOrganizationNetworkAllowList");
                return Json(new
                    ErrorResponse(
                        "ApiError",
                        e.Message));
            }
        }

        /// <summary>
        /// Both fields are set once in the constructor and never reassigned.
        /// </summary>
        readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
        readonly IOrganizationIsInReadonlyMode mOrganizationIsInReadonlyMode;
    }
}
