/*
 * Exposes merge-to endpoints over HTTP, each route available with and without an organization
 * segment; the shorter routes pass an empty organization name. Every action first runs
 * ValidateRequest, which authenticates the caller from the HTTP context, checks model state and
 * resolves the repository. Its outputs then feed MergeToControl. IsAllowed asks whether merge
 * rules permit a branch merge. Report calculates the merge and describes conflicts and rule
 * permission. MergeTo performs the merge and always answers 200 with a status in the body once
 * validation passes.
 */
using System;
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Merge;
using Codice.CM.Server.MergeRules;
using Codice.CM.Server.Triggers;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Queries;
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
    public class MergeToController : ControllerBase
    {
        public MergeToController(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// The catch-all segment lets branch names containing slashes, such as "main/task1", bind
        /// to srcBranchName. The destination comes from the "to" query value.
        /// </summary>
        [HttpGet("repos/{repoName}/mergeto/allowed/{*srcBranchName}")]
        [ProducesResponseType(typeof(MergeToAllowedResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult IsAllowed(
            [FromRoute] string repoName,
            [FromRoute] string srcBranchName,
            [FromQuery(Name = "to")] string dstBranchName)
        {
            // The response is discarded here. Invalid or unknown branches therefore return 200
            // with NotInitializedCorrectly on this route, while the organization route turns them
            // into a bad request.
            return IsAllowedResult(
                string.Empty,
                repoName,
                srcBranchName,
                dstBranchName,
                out _);
        }

        [HttpGet("organizations/{orgName}/repos/{repoName}/mergeto/allowed/{*srcBranchName}")]
        [ProducesResponseType(typeof(MergeToAllowedResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult IsAllowed(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] string srcBranchName,
            [FromQuery(Name = "to")] string dstBranchName)
        {
            IActionResult result = IsAllowedResult(
                orgName,
                repoName,
                srcBranchName,
                dstBranchName,
                out MergeToAllowedResponse mergeToAllowedResponse);

            // mergeToAllowedResponse is null when validation failed or an exception was caught.
            // The null-conditional leaves those error results untouched.
            if (CheckMerge.Result.NotInitializedCorrectly.ToString()
                .Equals(mergeToAllowedResponse?.Result))
                return Errors.BuildBadRequestError(mergeToAllowedResponse.Result);

            return result;
        }

        [HttpPost("organizations/{orgName}/repos/{repoName}/mergeto/report/")]
        [ProducesResponseType(typeof(MergeToAllowedResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Report(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] MergeToRequest request,
            [FromQuery] bool? includeTree)
        {
            try
            {
                IActionResult validateRequestResult = ValidateRequest(
                    orgName,
                    repoName,
                    out PlasticMethodCall methodCall,
                    out SEID user,
                    out RepositoryInfo repInfo);

                if (validateRequestResult != null)
                    return validateRequestResult;

                // Source or destination lookup failures throw a CmException here, which the catch
                // below turns into an error result.
                MergeSource mergeSource = MergeToControl.GetMergeSource(orgName, repInfo, request, user, methodCall);

                CalculateMergeResult result = AuthenticatedCall.RunForOrganization(orgName, user, methodCall,
                    () => MergeCalculator.Calculate(
                        Codice.CM.Server.Organizations.GetOrganizationIdFromName(
                        Codice.CM.Server.Organizations.GetIfConfigured(), orgName),
                        mergeSource,
                        Constants.IMPLICIT_TRANSACTION, user, Codice.CM.Common.CmEnvironment.MachineName));

                // With no conflicts object, the report states there are no unsolvable conflicts.
                bool hasConflictsThatCannotBeSolved = false;
                if (result.Result.ResultConflicts != null)
                {
                    hasConflictsThatCannotBeSolved = MergeToUnsolvedConflictsChecker
                        .HasConflictsThatCannotBeSolved(result.Result.ResultConflicts, null, true);
                }

                bool isAllowed = true;
                string isNotAllowedMessage = "";
                // Only branch sources are checked against merge rules; every other source type is
                // reported as allowed with an empty message. The source and destination names are
                // passed as given, without the leading-slash normalization IsAllowed applies.
                if (request.SourceType == MergeToSourceType.Branch)
                {
                    MergeToAllowedResponse mergeToAllowedResponse = MergeToControl.CanTakePlace(
                        orgName, repInfo, request.Source, request.Destination, user, methodCall);
                    isAllowed = mergeToAllowedResponse.Result == CheckMerge.Result.OK.ToString();
                    isNotAllowedMessage = mergeToAllowedResponse.Result;
                }

                // true.Equals treats a null includeTree as false, so the ancestor and destination
                // trees are sent only when includeTree=true is requested.
                MergeResultModel mergeResultModel = true.Equals(includeTree) ?
                    new MergeResultModel(result.Result, hasConflictsThatCannotBeSolved, isAllowed, isNotAllowedMessage, result.AncestorTree, result.DstTree)
                    : new MergeResultModel(result.Result, hasConflictsThatCannotBeSolved, isAllowed, isNotAllowedMessage, null, null);

                return Ok(mergeResultModel);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// repoName carries no binding attribute; under ApiController it binds from the route value
        /// of the same name.
        /// </summary>
        [HttpPost("repos/{repoName}/mergeto")]
        [ProducesResponseType(typeof(MergeToResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult MergeTo(string repoName, [FromBody] MergeToRequest request)
        {
            return MergeTo(string.Empty, repoName, request);
        }

        [HttpPost("organizations/{orgName}/repos/{repoName}/mergeto")]
        [ProducesResponseType(typeof(MergeToResponse), (int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult MergeTo(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] MergeToRequest request)
        {
            IActionResult validateRequestResult = ValidateRequest(
                orgName,
                repoName,
                out PlasticMethodCall methodCall,
                out SEID user,
                out RepositoryInfo repInfo);

            if (validateRequestResult != null)
                return validateRequestResult;

            // MergeToControl.MergeTo reports merge failures as a status inside the response, so
            // only validation problems produce non-200 results here.
            MergeToResponse mergeToResponse = MergeToControl.MergeTo(orgName,
                repInfo, request, user, methodCall);

            return Ok(mergeToResponse);
        }

        IActionResult IsAllowedResult(
            string orgName,
            string repoName,
            string srcBranchName,
            string dstBranchName,
            out MergeToAllowedResponse mergeToAllowedResponse)
        {
            mergeToAllowedResponse = null;
            try
            {
                // A missing "to" value defaults to "/main" before validation and normalization.
                dstBranchName ??= "/main";

                IActionResult validateRequestResult = ValidateRequest(
                    orgName,
                    repoName,
                    out PlasticMethodCall methodCall,
                    out SEID user,
                    out RepositoryInfo repInfo);

                if (validateRequestResult != null)
                    return validateRequestResult;

                // Both names are normalized to start with a slash, so "main" and "/main" resolve
                // alike.
                srcBranchName = DecodeBranch(srcBranchName);
                dstBranchName = DecodeBranch(dstBranchName);

                mergeToAllowedResponse = MergeToControl.CanTakePlace(
                    orgName, repInfo, srcBranchName, dstBranchName, user, methodCall);

                return Ok(mergeToAllowedResponse);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Returns null on success and otherwise the error result to send. Authentication runs
        /// first, then model-state validation, then the repository lookup. methodCall and user are
        /// assigned even on failure, and repInfo stays null unless the repository is found.
        /// </summary>
        IActionResult ValidateRequest(
            string orgName,
            string repoName,
            out PlasticMethodCall methodCall,
            out SEID user,
            out RepositoryInfo repInfo)
        {
            methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            user = mAuthenticateRequest.Authenticate(HttpContext, orgName, methodCall);
            repInfo = null;
            if (user == null)
                return Errors.BuildInvalidApiTokenError();

            if (!ModelState.IsValid)
                return Errors.BuildInvalidModelStateError(ModelState);

            repInfo = RepositoriesQuery.GetRepositoryInfoByName(orgName, repoName, user, methodCall);
            if (repInfo != null)
                return null;

            return Errors.BuildRepoNotFoundError(repoName);
        }

        /// <summary>
        /// Prefixes a slash only when it is missing. For example, "main/task1" becomes
        /// "/main/task1", while "/main" is unchanged.
        /// </summary>
        static string DecodeBranch(string branchName)
        {
            return branchName.StartsWith("/") ?
                branchName :
                "/" + branchName;
        }

        /// <summary>
        /// Injected through the constructor and used by ValidateRequest to resolve the calling user
        /// for every action.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
