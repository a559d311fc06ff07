/*
 * Exposes two CloudApi actions for collab migration. One looks up the changeset mapped to a collab
 * commit SHA, and the other removes the git-repo-sync attribute from a repository. They
 * authenticate differently. The lookup resolves a user SEID through IAuthenticateRequest and
 * passes it on for permission checks, while the removal only checks a cloud token for the
 * organization. Both log the request, validate the route values, and return every result or
 * failure as a JSON body, with exceptions turned into an ApiError response that carries the
 * message.
 */
using System;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using PlasticPipe.Server;

using WebAdmin.CloudApi.Controllers.CollabMigration;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Controllers;

namespace WebAdmin.CloudApi.Controllers
{
    [Area("CloudApi")]
    public class CollabMigrationController : Controller
    {
        public CollabMigrationController(
            IAuthenticateRequest authenticateRequest,
            IAuthenticatePlasticCloudRequest authenticatePlasticCloudRequest,
            IGetChangesetFromCollabCommit getChangesetFromCollabCommit,
            IRemoveGitSyncAttributeFromRepository removeGitSyncAttributeFromRepository)
        {
            mAuthenticateRequest = authenticateRequest;
            mAuthenticatePlasticCloudRequest = authenticatePlasticCloudRequest;
            mGetChangesetFromCollabCommit = getChangesetFromCollabCommit;
            mRemoveGitSyncAttributeFromRepository = removeGitSyncAttributeFromRepository;
        }

        [HttpGet]
        public IActionResult GetChangesetFromCollabCommitSha(
            [FromRoute] string organization,
            [FromRoute] string repoGuid,
            [FromRoute] string commitSha)
        {
            if (!ModelState.IsValid)
                return Json(new ErrorResponse("InvalidInput", "Invalid request"));

            // The request is logged before the route values are checked, so invalid requests are
            // logged too.
            CloudApiLog.Request(
                organization,
                "GetChangesetFromCollabCommitSha",
                Array.Empty<string>());

            if (string.IsNullOrEmpty(organization))
                return Json(new ErrorResponse("InvalidInput",
                    "Missing organization"));

            if (string.IsNullOrEmpty(repoGuid))
                return Json(new ErrorResponse("InvalidInput",
                    "Missing repository guid"));

            // The parsed value is discarded. The GUID is parsed again with new Guid below, which
            // cannot fail once this check has passed.
            if (!Guid.TryParse(repoGuid, out Guid _))
                return Json(new ErrorResponse("InvalidInput",
                    "Invalid repository guid"));

            if (string.IsNullOrEmpty(commitSha))
                return Json(new ErrorResponse("InvalidInput",
                    "Missing Collab commit sha"));

            try
            {
                // Reading the method call and authenticating happen inside the try, so a failure
                // there is logged through CloudApiLog and returned as ApiError.
                PlasticMethodCall requestMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                        this.HttpContext);

                SEID seid = mAuthenticateRequest.Authenticate(
                    HttpContext, organization, requestMethodCall);

                // A null SEID means the token did not authenticate. The error body comes from the
                // shared Errors helper, not from an Unauthorized ErrorResponse built here.
                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                return Json(mGetChangesetFromCollabCommit.Get(
                    organization, new Guid(repoGuid),
                    commitSha, seid, requestMethodCall));
            }
            catch (Exception ex)
            {
                CloudApiLog.Exception(ex, "GetChangesetFromCollabCommitSha");
                return Json(new ErrorResponse("ApiError", ex.Message));
            }
        }

        [HttpDelete]
        public IActionResult RemoveGitSyncAttributeFromOrganizationRepository(
            [FromRoute] string organization,
            [FromRoute] string repoGuid)
        {
            if (!ModelState.IsValid)
                return Json(new ErrorResponse("InvalidInput", "Invalid request"));

            CloudApiLog.Request(
                organization,
                "RemoveGitSyncAttributeFromOrganizationRepository",
                Array.Empty<string>());

            PlasticMethodCall requestMethodCall =
                PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(
                    this.HttpContext);

            // Unlike the lookup action, this action authenticates before the organization and GUID
            // checks run.
            if (!mAuthenticatePlasticCloudRequest.FromContextForOrganization(
                    HttpContext, organization, requestMethodCall))
            {
                return Json(new ErrorResponse("Unauthorized", "Invalid token"));
            }

            if (string.IsNullOrEmpty(organization))
                return Json(new ErrorResponse("InvalidInput", "Missing organization"));

            // A GUID that is present but malformed also gets the Missing repository GUID message.
            if (string.IsNullOrEmpty(repoGuid) ||
                !Guid.TryParse(repoGuid, out Guid repoGuidValue))
            {
                return Json(new ErrorResponse("InvalidInput", "Missing repository GUID"));
            }

            try
            {
                mRemoveGitSyncAttributeFromRepository.Remove(organization, repoGuidValue);
                return Json(new ErrorResponse());
            }
            catch (Exception ex)
            {
                // Exceptions are not logged here. The removal service logs them before rethrowing.
                return Json(new ErrorResponse("ApiError", ex.Message));
            }
        }

        readonly IAuthenticateRequest mAuthenticateRequest;
        readonly IAuthenticatePlasticCloudRequest mAuthenticatePlasticCloudRequest;
        readonly IGetChangesetFromCollabCommit mGetChangesetFromCollabCommit;
        readonly IRemoveGitSyncAttributeFromRepository mRemoveGitSyncAttributeFromRepository;
    }
}
