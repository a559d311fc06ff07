/*
 * Returns an organization's Unity projects and project ids through IUnityProjects, authenticating
 * each request from its API token rather than through attributes. The two actions report errors
 * differently: GetUnityProjects answers with problem or HTTP status results, while
 * GetUnityProjectIds returns JSON error bodies. The legacy projects response and the ids response
 * are serialized with DateTime values converted to UTC.
 */
using System;

using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using WebAdmin.CloudApi.Models;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    [Area("CloudApi")]
    public class UnityProjectsController : Controller
    {
        private readonly IUnityProjects mUnityProjects;
        private readonly IAuthenticatePlasticCloudRequest mAuthenticatePlasticCloudRequest;

        public UnityProjectsController(
            IUnityProjects unityProjects,
            IAuthenticatePlasticCloudRequest authenticatePlasticCloudRequest)
        {
            mUnityProjects = unityProjects;
            mAuthenticatePlasticCloudRequest = authenticatePlasticCloudRequest;
        }

        [HttpGet]
        public IActionResult GetUnityProjects(
            [FromRoute] string organization,
            [FromQuery] bool useLegacyFormat = false,
            [FromQuery] bool onlyWithUnityProject = false,
            [FromQuery] bool allowMultiProjects = false)
        {
            try
            {
                // The checks run before any authentication call, in this order: missing
                // organization, the unsupported combination of legacy format with multiple
                // projects, then model state.
                if (string.IsNullOrEmpty(organization))
                    return BuildProblemResult.FromBadRequestMessage("Missing organization");
                if (useLegacyFormat && allowMultiProjects)
                    return BuildProblemResult.FromBadRequestMessage(
                        "Multi-project are not supported on legacy format");
                if (!ModelState.IsValid)
                    return BadRequest();
                var methodCall = PlasticMethodCallHttpContextStorage
                    .GetPlasticMethodCallFromHttpContext(HttpContext);
                // Credentials come from the API token in the request, and their SEID is reused
                // both for tracking and for the project queries.
                var credentials = mAuthenticatePlasticCloudRequest.FromApiTokenRequest(
                    HttpContext.Request, organization, methodCall);
                if (!credentials.AreValid)
                    return Unauthorized();
                // Records the feature use with the three flags joined by colons. For example, only
                // onlyWithUnityProject set gives
                // "uselegacyformat=False:onlyunityprojects=True:allowmultiprojects=False".
                Codice.CM.Server.TrackEvent.TrackPlasticFeatureUseEvent(
                    organization,
                    credentials.Seid,
                    "get unity projects",
                    $"uselegacyformat={useLegacyFormat}:" +
                    $"onlyunityprojects={onlyWithUnityProject}:" +
                    $"allowmultiprojects={allowMultiProjects}");
                // Only the default format passes allowMultiProjects on. GetWithLegacyFormat takes
                // no such argument, which matches the combination rejected above.
                if (!useLegacyFormat)
                {
                    return Json(mUnityProjects.Get(
                        organization,
                        onlyWithUnityProject,
                        allowMultiProjects,
                        credentials.Seid,
                        methodCall));
                }
                LegacyUnityProjectsResponse legacyUnityProjectsResponse = mUnityProjects.GetWithLegacyFormat
                    (organization, onlyWithUnityProject, credentials.Seid, methodCall);
                // DateTimeZoneHandling.Utc makes Json.NET convert DateTime values to UTC while
                // serializing the legacy response.
                JsonSerializerSettings jsonSettings = new()
                {
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc
                };
                return Json(legacyUnityProjectsResponse, jsonSettings);
            }
            catch (Exception ex)
            {
                // Any exception, including one from authentication or tracking, becomes a problem
                // result built from that exception.
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpGet]
        public IActionResult GetUnityProjectIds(
            [FromRoute] string organization,
            [FromQuery] bool bIsEncrypted)
        {
            CloudApiLog.Request(organization, "GetUnityProjectIds");
            // Model state is checked before the organization, and both checks sit outside the try
            // block, so the exception handler covers only authentication and the id query.
            if (!ModelState.IsValid)
            {
                return Json(new ErrorResponse("InvalidInput", "Invalid request"));
            }

            var methodCall = PlasticMethodCallHttpContextStorage
                .GetPlasticMethodCallFromHttpContext(HttpContext);

            if (string.IsNullOrEmpty(organization))
            {
                return Json(new ErrorResponse("InvalidInput", "Missing organization"));
            }

            try
            {
                ApiTokenCredentials credentials = mAuthenticatePlasticCloudRequest.FromApiTokenRequest(
                    HttpContext.Request,
                    organization,
                    methodCall);

                if (!credentials.AreValid)
                {
                    return Json(new ErrorResponse("Unauthorized", "Invalid credentials"));
                }

                // bIsEncrypted is passed to GetProjectIds unchanged, and what it changes in the
                // ids is decided there.
                UnityProjectIdsResponse response = mUnityProjects.GetProjectIds(
                    organization,
                    credentials.Seid,
                    methodCall,
                    bIsEncrypted);

                JsonSerializerSettings seetings = new()
                {
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc
                };

                return Json(response, seetings);
            }
            catch (Exception ex)
            {
                CloudApiLog.Exception(ex, "GetUnityProjectIds");
                return Json(new ErrorResponse("ApiError", ex.Message));
            }
        }
    }
}
