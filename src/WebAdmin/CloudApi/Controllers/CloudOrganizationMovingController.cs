/*
 * Exposes HTTP endpoints that queue an organization to be moved out of or into this server, and
 * that record status history entries for an outgoing move. The filter attribute answers 404 for
 * the whole controller unless the server setting for organization moves is on. Each action runs
 * the same steps in order: model state check, fetch of the method call stored in the HTTP context,
 * null check, authentication against the organization id in the body, field validation, and then a
 * call to an injected service. The service's response object and status code are returned as JSON.
 * Exceptions from the service are logged and turned into a 500 JSON error carrying the exception
 * message.
 */
using System;
using System.Net;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;

using Codice.LogWrapper;

using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;
using Codice.CM.Server;

namespace WebAdmin.CloudApi.Controllers
{
    [Area("CloudApi")]
    [IsMoveOrganizationsEnabledSettingFilter]
    public class CloudOrganizationMovingController : Controller
    {
        /// <summary>
        /// The four collaborators are injected and kept in readonly fields. The constructor does
        /// not check them for null.
        /// </summary>
        public CloudOrganizationMovingController(
            IAuthenticatePlasticCloudRequest requestAuthentication,
            IEnqueueOutgoingOrganization enqueueOutgoingOrganization,
            IEnqueueIncomingOrganization enqueueIncomingOrganization,
            IUpdateOutgoingOrganizationStatus updateOutgoingOrganizationStatus)
        {
            mRequestAuthentication = requestAuthentication;
            mEnqueueOutgoingOrganization = enqueueOutgoingOrganization;
            mEnqueueIncomingOrganization = enqueueIncomingOrganization;
            mUpdateOutgoingOrganizationStatus = updateOutgoingOrganizationStatus;
        }

        [HttpPost]
        public IActionResult EnqueueMovingOut(
            [FromBody] MoveOrganizationOutRequest? request)
        {
            // This runs before authentication, so a body that fails model binding gets a 400 even
            // from a caller who would not pass the token check.
            if (!ModelState.IsValid)
                return BuildJsonResultForInvalidRequest();

            var methodCall =
                PlasticMethodCallHttpContextStorage.
                        GetPlasticMethodCallFromHttpContext(HttpContext);

            // The body parameter is nullable, so a missing body arrives as null and must be
            // rejected here. Otherwise the next line would read OrganizationId from a null
            // reference.
            if (request == null)
                return BuildJsonResultForInvalidRequest();

            // Authentication is scoped to the organization id taken from the body. A false result
            // gives 401 with error code Unauthorized.
            if (!mRequestAuthentication.FromContextForOrganizationId(
                    HttpContext, request.OrganizationId, methodCall))
                return BuildJsonResultForInvalidToken();

            // Field validation comes after authentication, so an unauthenticated caller gets 401
            // rather than learning which fields are missing.
            if (!IsValidMoveOrganizationOutRequest(request))
                return BuildJsonResultForInvalidRequest();

            try
            {
                // The service chooses the status code. Whatever response object it returns is
                // serialized with that code, on success as well as on failure.
                var (errorResponse, statusCode) = mEnqueueOutgoingOrganization.Enqueue(request);

                return new JsonResult(errorResponse)
                {
                    StatusCode = (int)statusCode
                };
            }
            catch (Exception ex)
            {
                // Only the message is logged at error level. The stack trace goes to debug level
                // on its own line.
                mLog.ErrorFormat(
                    "There was an error enqueuing organization to be moved out: {0}", ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                // The exception message is passed to the caller in the body with status 500.
                return BuildJsonResultFromException(ex);
            }
        }

        /// <summary>
        /// Follows the same steps as EnqueueMovingOut, but with the incoming-move validation and
        /// the incoming queue service.
        /// </summary>
        [HttpPost]
        public IActionResult EnqueueMovingIn([FromBody] MoveOrganizationInRequest? request)
        {
            if (!ModelState.IsValid)
                return BuildJsonResultForInvalidRequest();

            var methodCall =
                PlasticMethodCallHttpContextStorage.
                        GetPlasticMethodCallFromHttpContext(HttpContext);

            if (request == null)
                return BuildJsonResultForInvalidRequest();

            if (!mRequestAuthentication.FromContextForOrganizationId(
                    HttpContext, request.OrganizationId, methodCall))
                return BuildJsonResultForInvalidToken();

            if (!IsValidMoveOrganizationInRequest(request))
                return BuildJsonResultForInvalidRequest();

            try
            {
                var (errorResponse, statusCode) = mEnqueueIncomingOrganization.Enqueue(request);

                return new JsonResult(errorResponse)
                {
                    StatusCode = (int)statusCode
                };
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error enqueuing organization to be moved in: {0}", ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return BuildJsonResultFromException(ex);
            }
        }

        /// <summary>
        /// Unlike the two enqueue actions, the body parameter is not declared nullable and the
        /// service call is awaited. The order of checks is the same.
        /// </summary>
        [HttpPut]
        public async Task<IActionResult> AddOutgoingOrganizationHistoryEntry(
            [FromBody] AddOutgoingOrganizationHistoryEntryRequest request)
        {
            if (!ModelState.IsValid)
                return BuildJsonResultForInvalidRequest();

            var methodCall =
                PlasticMethodCallHttpContextStorage.
                        GetPlasticMethodCallFromHttpContext(HttpContext);

            if (request == null)
                return BuildJsonResultForInvalidRequest();

            if (!mRequestAuthentication.FromContextForOrganizationId(
                    HttpContext, request.OrganizationId, methodCall))
                return BuildJsonResultForInvalidToken();

            if (!IsValidAddOutgoingOrganizationHistoryEntryRequest(request))
                return BuildJsonResultForInvalidRequest();

            try
            {
                var (errorResponse, statusCode) =
                        await mUpdateOutgoingOrganizationStatus.Update(request);

                return new JsonResult(errorResponse)
                {
                    StatusCode = (int)statusCode
                };
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error adding an outgoing organization history entry: {0}", ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return BuildJsonResultFromException(ex);
            }
        }

        /// <summary>
        /// Rejects an organization id of zero or below and an empty destination node name or URI.
        /// The null check repeats the caller's check, so the method holds on its own.
        /// </summary>
        static bool IsValidMoveOrganizationOutRequest(MoveOrganizationOutRequest request)
        {
            if (request == null)
                return false;

            if (request.OrganizationId <= 0)
                return false;

            if (String.IsNullOrEmpty(request.DestinationNodeName))
                return false;

            if (String.IsNullOrEmpty(request.DestinationNodeUri))
                return false;

            return true;
        }

        /// <summary>
        /// Storage must be checked for null before its Base64Credentials are read. An empty
        /// credential string is rejected just like missing storage.
        /// </summary>
        static bool IsValidMoveOrganizationInRequest(MoveOrganizationInRequest request)
        {
            if (request == null)
                return false;

            if (request.OrganizationId <= 0)
                return false;

            if (String.IsNullOrEmpty(request.OrganizationName))
                return false;

            if (String.IsNullOrEmpty(request.SourceNodeName))
                return false;

            if (String.IsNullOrEmpty(request.SourceNodeUri))
                return false;

            if (String.IsNullOrEmpty(request.MetadataBundleBlobKey))
                return false;

            if (request.Storage == null)
                return false;

            if (String.IsNullOrEmpty(request.Storage.Base64Credentials))
                return false;

            return true;
        }

        /// <summary>
        /// A timestamp equal to its type's default counts as missing, so a body that omits
        /// OriginalUtcTimestamp is rejected. An empty Status is rejected the same way.
        /// </summary>
        static bool IsValidAddOutgoingOrganizationHistoryEntryRequest(
            AddOutgoingOrganizationHistoryEntryRequest request)
        {
            if (request == null)
                return false;

            if (request.OrganizationId <= 0)
                return false;

            if (String.IsNullOrEmpty(request.Status))
                return false;

            if (request.OriginalUtcTimestamp == default)
                return false;

            return true;
        }

        /// <summary>
        /// This helper and the two after it fix the status and error code pairs used by every
        /// action: 400 with InvalidInput, 401 with Unauthorized, and 500 with ApiError.
        /// </summary>
        static JsonResult BuildJsonResultForInvalidRequest()
        {
            return BuildJsonResultForError(
                HttpStatusCode.BadRequest, "InvalidInput", "Invalid request");
        }

        static JsonResult BuildJsonResultForInvalidToken()
        {
            return BuildJsonResultForError(
                HttpStatusCode.Unauthorized, "Unauthorized", "Invalid token");
        }

        static JsonResult BuildJsonResultFromException(Exception ex)
        {
            return BuildJsonResultForError(
                HttpStatusCode.InternalServerError, "ApiError", ex.Message);
        }

        /// <summary>
        /// Wraps the code and message in the nested ErrorResponse shape. It also sets the HTTP
        /// status on the JsonResult, so the error status travels with the body instead of the
        /// result's default.
        /// </summary>
        static JsonResult BuildJsonResultForError(
            HttpStatusCode httpStatusCode, string apiErrorCode, string message)
        {
            var errorResponse = new ErrorResponse
            {
                Error = new ErrorResponse.ErrorFields
                {
                    ErrorCode = apiErrorCode,
                    Message = message
                }
            };

            return new JsonResult(errorResponse)
            {
                StatusCode = (int)httpStatusCode
            };
        }

        readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
        readonly IEnqueueOutgoingOrganization mEnqueueOutgoingOrganization;
        readonly IEnqueueIncomingOrganization mEnqueueIncomingOrganization;
        readonly IUpdateOutgoingOrganizationStatus mUpdateOutgoingOrganizationStatus;

        /// <summary>
        /// This static logger is shared by all controller instances, and its name is the category
        /// under which move errors are written.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("CloudOrganizationMovingController");
    }
}
