/*
 * Exposes two CloudApi actions used in collab migration: erasing and renaming a repository
 * identified by GUID within an organization. The work is delegated to injected erase and rename
 * services. Each action checks model state, reads the PlasticMethodCall stored on the HttpContext,
 * and authenticates the request for the organization before any work. Every outcome, failures
 * included, is returned as a JSON body rather than an HTTP error status. Service exceptions are
 * logged (message at error level, stack trace at debug level) and turned into an ApiError response
 * that carries the exception message.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using Codice.LogWrapper;
using Codice.CM.Common;
using PlasticPipe.Server;

using WebAdmin.CloudApi.Controllers.CollabMigration;
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    [Area("CloudApi")]
    public class CloudRepositoryForCollabMigrationController
        : Controller
    {
        public CloudRepositoryForCollabMigrationController(
            IAuthenticatePlasticCloudRequest requestAuthentication,
            IEraseRepositoryForCollabMigration eraseRepository,
            IRenameRepositoryForCollabMigration renameRepository)
        {
            mRequestAuthentication = requestAuthentication;
            mEraseRepository = eraseRepository;
            mRenameRepository = renameRepository;
        }

        [HttpDelete]
        public IActionResult EraseRepository(
            [FromRoute] string organization,
            [FromRoute] string repoGuid)
        {
            if (!ModelState.IsValid)
                return Json(new ErrorResponse("InvalidInput", "Invalid request"));

            // The method call is read before authentication because the authenticator takes it as
            // an argument. The erase service receives it later.
            PlasticMethodCall requestMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                    this.HttpContext);

            // A rejected token yields an Unauthorized error body, and the erase service is never
            // called.
            if (!mRequestAuthentication.FromContextForOrganization(
                    HttpContext, organization, requestMethodCall))
            {
                return Json(new ErrorResponse("Unauthorized", "Invalid token"));
            }

            try
            {
                // The service builds the ErrorResponse itself, and it is serialized unchanged. An
                // empty one means the erase succeeded.
                return Json(
                    mEraseRepository.Erase(organization, repoGuid, requestMethodCall));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error erasing repository with GUID '{0}' " +
                    "from organization '{1}': {2}",
                    repoGuid, organization, ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);

                return Json(new ErrorResponse
                {
                    Error = new ErrorResponse.ErrorFields
                    {
                        ErrorCode = "ApiError",
                        Message = ex.Message,
                    }
                });
            }
        }

        [HttpPatch]
        public IActionResult RenameRepository(
            [FromRoute] string organization,
            [FromRoute] string repoGuid,
            [FromBody] RenameRepositoryRequest request)
        {
            if (!ModelState.IsValid)
                return Json(new ErrorResponse("InvalidInput", "Invalid request"));

            PlasticMethodCall requestMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                    this.HttpContext);

            if (!mRequestAuthentication.FromContextForOrganization(
                    HttpContext, organization, requestMethodCall))
            {
                return Json(new ErrorResponse("Unauthorized", "Invalid token"));
            }

            // The body null check runs after authentication. An unauthenticated request with no
            // body therefore gets Unauthorized, not InvalidInput.
            if (request == null)
                return Json(new ErrorResponse("InvalidInput", "Invalid request object"));

            try
            {
                return Json(mRenameRepository.Rename(
                    organization, repoGuid, request.NewName, requestMethodCall));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error renaming repository with GUID '{0}' " +
                    "from organization '{1}': {2}",
                    repoGuid, organization, ex.Message);
                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);

                return Json(new ErrorResponse
                {
                    Error = new ErrorResponse.ErrorFields
                    {
                        ErrorCode = "ApiError",
                        Message = ex.Message,
                    }
                });
            }
        }

        readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
        readonly IEraseRepositoryForCollabMigration mEraseRepository;
        readonly IRenameRepositoryForCollabMigration mRenameRepository;

        /// <summary>
        /// Both actions log under this fixed name, which differs from the class name.
        /// </summary>
        static readonly ILog mLog =
            LogManager.GetLogger("CollabRepositoryForMigrationController");
    }
}
