/*
 * Exposes purge operations on an organization's repositories: registering a purge request, running
 * it, reading its report and listing purge history. Each action checks the model state, turns the
 * token into a SEID using the PlasticMethodCall stored in HttpContext, and passes that SEID and
 * call to the injected service for its step. A null SEID stops the action with 401 before any
 * service is used. Failures, including any exception, are turned into problem responses through
 * BuildProblemResult.
 */
using System;
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Controllers;

namespace WebAdmin.CloudApi.Controllers
{
    [Area("CloudApi")]
    public class PurgeController : Controller
    {
        /// <summary>
        /// Each injected service backs one action, except mRepositoriesQuery, which only resolves
        /// the repository name while a purge is registered.
        /// </summary>
        public PurgeController(
            IRepositoriesQuery repositoriesQuery,
            IAuthenticateRequest authenticateRequest,
            IRegisterPurge registerPurge,
            IRunPurge runPurge,
            IGetPurgeReport getPurgeReport,
            IGetPurgeHistory getPurgeHistory)
        {
            mRepositoriesQuery = repositoriesQuery;
            mAuthenticateRequest = authenticateRequest;
            mRegisterPurge = registerPurge;
            mRunPurge = runPurge;
            mGetPurgeReport = getPurgeReport;
            mGetPurgeHistory = getPurgeHistory;
        }

        [HttpPost]
        public IActionResult CreatePurgeRequest(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] RegisterPurgeRequest request)
        {
            try
            {
                // A bad model state returns a bare 400 with no body, unlike the merge rules API.
                if (!ModelState.IsValid)
                    return BadRequest();

                PlasticMethodCall apiCallRestData =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                // Authenticate yields the caller's SEID, or null when the caller is not
                // authenticated. The SEID is then passed to every later service call.
                SEID userSeid = mAuthenticateRequest.Authenticate(HttpContext, orgName, apiCallRestData);

                if (userSeid == null)
                    return Unauthorized();

                // The repository is resolved before the body is checked, so an unknown repository
                // is reported even when the body is empty.
                RepId repId =
                    mRepositoriesQuery.GetId(orgName, repoName, userSeid, apiCallRestData);

                if (repId.Equals(RepId.Invalid))
                    return BuildProblemResult.FromRepNotFound(repoName);

                // A missing body, a missing FileTypes list and an empty list all produce the same
                // error.
                if (request == null || request.FileTypes == null || request.FileTypes.Length == 0)
                    return BuildProblemResult.FromBadRequestMessage(
                        "No file type to purge.");

                // The set uses the default ordinal, case-sensitive string comparer, so '.PSD' and
                // '.psd' both pass. Sending '.psd' twice fails on the second Add with "Duplicated
                // file type '.psd'".
                var extensions = new HashSet<string>(request.FileTypes.Length);
                // Every entry is validated before Register is called, so one bad entry rejects the
                // whole request and nothing is registered.
                foreach (RegisterPurgeRequest.FileType fileType in request.FileTypes)
                {
                    if (string.IsNullOrEmpty(fileType.Extension))
                        return BuildProblemResult.FromBadRequestMessage(
                            "Missing extension for file type.");

                    if (!extensions.Add(fileType.Extension))
                        return BuildProblemResult.FromBadRequestMessage(
                            $"Duplicated file type '{fileType.Extension}'.");

                    // OlderThan is compared with the current UTC time. A cutoff later than now is
                    // rejected, while one equal to or before now passes.
                    if (fileType.OlderThan > DateTime.UtcNow)
                        return BuildProblemResult.FromBadRequestMessage(
                            $"Not valid future olderThan '{fileType.OlderThan}' " +
                            $"for file type '{fileType.Extension}'.");
                }

                // Register receives both the resolved repId and the repoName the caller supplied,
                // along with the validated request.
                var response = mRegisterPurge.Register(
                    orgName, repId, repoName, request, userSeid, apiCallRestData);

                return Ok(response);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpPost]
        public IActionResult RunPurge(
            [FromRoute] string orgName,
            [FromRoute] Guid purgeId)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest();

                PlasticMethodCall apiCallRestData =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userSeid = mAuthenticateRequest.Authenticate(HttpContext, orgName, apiCallRestData);

                if (userSeid == null)
                    return Unauthorized();

                // On success the response is an empty 200. On failure, the out error code selects
                // the problem response below.
                if (mRunPurge.TryRun(
                    orgName, purgeId, userSeid, apiCallRestData, out IRunPurge.ErrorCode errorCode))
                    return Ok();

                switch (errorCode)
                {
                    case IRunPurge.ErrorCode.NotFound:
                        return BuildProblemResult.FromNotFoundMessage(
                            $"Purge '{purgeId}' was not found.");
                    // The caller is authenticated but is not the purge's author, so the request is
                    // refused rather than reported as missing.
                    case IRunPurge.ErrorCode.NotAuthor:
                        return BuildProblemResult.FromForbiddenMessage(
                            "Only purge author could run it.");
                    case IRunPurge.ErrorCode.NotReadyToPurge:
                        return BuildProblemResult.FromBadRequestMessage(
                            "Purge request is not ready to run.");
                    case IRunPurge.ErrorCode.RepositoryNotAccesible:
                        return BuildProblemResult.FromForbiddenMessage(
                            $"Purge repository is not accessible.");
                    case IRunPurge.ErrorCode.DeletedRepository:
                        return BuildProblemResult.FromBadRequestMessage(
                            "Purge repository was deleted");
                    // Any code not listed above becomes an internal error that names the code.
                    default:
                        return BuildProblemResult.FromInternalErrorMessage(
                            $"Purge cannot be run. Error code: {errorCode}.");
                }
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpGet]
        public IActionResult GetPurgeReport(
            [FromRoute] string orgName,
            [FromRoute] Guid purgeId)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest();

                PlasticMethodCall apiCallRestData =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userSeid = mAuthenticateRequest.Authenticate(HttpContext, orgName, apiCallRestData);

                if (userSeid == null)
                    return Unauthorized();

                PurgeReportResponse response = mGetPurgeReport.Get(orgName, purgeId, userSeid, apiCallRestData);

                // A null report from the service is answered as not found for this purge id.
                if (response == null)
                    return BuildProblemResult.FromNotFoundMessage(
                        $"The purge report '{purgeId}' was not found.");

                return Ok(response);
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        [HttpGet]
        public IActionResult GetPurgeHistory(
            [FromRoute] string orgName,
            [FromQuery(Name = "start")] int? start,
            [FromQuery(Name = "limit")] int? limit)
        {
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest();

                PlasticMethodCall apiCallRestData =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userSeid = mAuthenticateRequest.Authenticate(HttpContext, orgName, apiCallRestData);

                if (userSeid == null)
                    return Unauthorized();

                // Both paging values are optional and are range-checked only when given: start
                // must be 0 or more and limit 1 or more. For example, start=0&limit=0 fails on
                // limit, and null values go to Get unchanged.
                if (start != null && start < 0)
                    return BuildProblemResult.FromBadRequestMessage("Start cannot be negative.");

                if (limit != null && limit <= 0)
                    return BuildProblemResult.FromBadRequestMessage("Limit must be bigger than zero.");

                return Ok(mGetPurgeHistory.Get(orgName, start, limit, userSeid, apiCallRestData));
            }
            catch (Exception ex)
            {
                return BuildProblemResult.FromException(ex);
            }
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
        readonly IRegisterPurge mRegisterPurge;
        readonly IRunPurge mRunPurge;
        readonly IGetPurgeReport mGetPurgeReport;
        readonly IGetPurgeHistory mGetPurgeHistory;
    }
}
