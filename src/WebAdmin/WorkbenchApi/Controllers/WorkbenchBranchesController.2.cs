/*
 * Exposes REST endpoints to create, list, get, delete and promote the branches of a workbench,
 * reachable either by workbench GUID alone or under an organization and project route. Every
 * action follows the same sequence: read the server method call from the HTTP context,
 * authenticate the caller for the organization, resolve the workbench to a repository id, record a
 * feature-use event, then delegate to a helper class. A failed authentication gives 401, and an
 * unknown workbench gives 404 before any branch work starts. Exceptions become problem-details
 * responses through BuildProblemResult, and promote also maps two server error keys to 404 and
 * 409.
 */
using System;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Codice.CM.Common;
using PlasticPipe.Server;
using Codice.CM.Server;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Requests;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;

namespace WebAdmin.WorkbenchApi.Controllers
{
    /// <summary>
    /// Both routes bind workbenchGuid, but only the longer one supplies organizationName and
    /// projectGuid, so under the short route those parameters arrive null in every action.
    /// </summary>
    [ApiController]
    [Area("WorkbenchApi")]
    [Route("api/v1/workbenches/{workbenchGuid:guid}/branches")]
    [Route("api/v1/organizations/{organizationName}/projects/{projectGuid:guid}/workbenches/{workbenchGuid:guid}/branches")]
    [AreWorkbenchesEnabledSettingFilter]
    [InternalApi]
    [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
    [ProducesResponseType((int)HttpStatusCode.Forbidden)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public class WorkbenchBranchesController : ControllerBase
    {
        /// <summary>
        /// The authenticator comes from dependency injection and is used by every action of the
        /// instance.
        /// </summary>
        public WorkbenchBranchesController(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpPost]
        [Consumes("application/json")]
        [Produces("application/json")]
        [ProducesResponseType((int)HttpStatusCode.Created, Type = typeof(WorkbenchBranchModel))]
        [ProducesResponseType((int)HttpStatusCode.BadRequest)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        public IActionResult CreateBranch(
            string? organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            [FromBody] CreateWorkbenchBranchRequest? request = null)
        {
            try
            {
                // The short route binds no organization segment, so an empty string rather than
                // null is passed to authentication and to every later call.
                if (organizationName == null)
                    organizationName = string.Empty;

                // Read from the HTTP context and passed unchanged to authentication and to every
                // server helper in this action.
                PlasticMethodCall serverMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID sePid = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    serverMethodCall);

                // A null session identity means authentication failed; nothing else runs, and the
                // caller gets 401.
                if (sePid == null)
                    return Unauthorized();

                // Resolves the workbench GUID, with the organization and the optional project
                // GUID, to its repository; RepId.Invalid yields a 404 that names the workbench
                // GUID.
                RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    sePid,
                    serverMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                // The event is recorded before the name and changeset checks, so requests later
                // rejected with 400 are still counted.
                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    sePid,
                    "create workbench branch",
                    string.Empty);

                // Name checks run only when a name is given; a null or empty name skips them and
                // reaches CreateBranch.Create unchanged.
                if (!string.IsNullOrEmpty(request?.Name))
                {
                    // A '/' would make the value a branch path rather than a short name, so a
                    // value such as "main/task1" is refused.
                    if (request.Name.Contains('/'))
                    {
                        return BuildProblemResult.FromBadRequestMessage(
                            $"Name cannot contain the '{'/'}' " +
                            "character. Provide the branch's short name, not a full branch path.");
                    }

                    // Any character from InvalidChars.ForObjectsNames also gives 400, and the
                    // message lists the whole set, separated by commas.
                    if (request.Name.IndexOfAny(InvalidChars.ForObjectsNames) != -1)
                    {
                        return BuildProblemResult.FromBadRequestMessage(
                            $"Name cannot contain any of the following characters: " +
                            string.Join(',', InvalidChars.ForObjectsNames));
                    }
                }

                ChangesetInfo? baseChangeset = null;
                // An empty GUID counts as no changeset, the same as omitting it.
                if (request?.Changeset != null && request.Changeset != Guid.Empty)
                {
                    baseChangeset = GetChangesetInfo.Get(
                        organizationName,
                        repId,
                        request.Changeset.Value,
                        sePid,
                        serverMethodCall);

                    // An unknown changeset yields 400, not the 404 used for an unknown workbench.
                    if (baseChangeset == null)
                    {
                        return BuildProblemResult.FromBadRequestMessage(
                            $"Changeset '{request.Changeset.Value}' doesn't exist.");
                    }
                }

                // Fully qualified because the action method is also named CreateBranch; inside
                // this class, a plain CreateBranch.Create would resolve to the method rather than
                // to the helper class.
                WorkbenchBranchModel branchModel = WebAdmin.WorkbenchApi.Controllers.CreateBranch.Create(
                    organizationName,
                    repId,
                    request?.Name,
                    baseChangeset,
                    sePid,
                    serverMethodCall);

                // Returns 201 with the model in the body, but unlike CreatedAtAction it sets no
                // Location header.
                return StatusCode((int)HttpStatusCode.Created, branchModel);
            }
            catch (Exception e)
            {
                // Any exception thrown by authentication or by the helpers becomes a
                // problem-details response chosen by BuildProblemResult.
                return BuildProblemResult.FromException(e);
            }
        }

        /// <summary>
        /// Lists the branches of the workbench's repository through FindBranches.List and returns
        /// them with 200; the steps before the lookup match CreateBranch, and there is no body to
        /// validate.
        /// </summary>
        [HttpGet]
        [Produces("application/json")]
        [ProducesResponseType((int)HttpStatusCode.OK, Type = typeof(WorkbenchBranchesResponse))]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        public IActionResult ListBranches(
            string? organizationName,
            Guid? projectGuid,
            Guid workbenchGuid)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall serverMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID sePid = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    serverMethodCall);

                if (sePid == null)
                    return Unauthorized();

                RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    sePid,
                    serverMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                // Tracked only after the workbench resolves, so 401 and 404 responses are not
                // counted.
                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    sePid,
                    "list workbench branches",
                    string.Empty);

                return Ok(FindBranches.List(
                    organizationName,
                    repId,
                    sePid,
                    serverMethodCall));
            }
            catch (Exception e)
            {
                return BuildProblemResult.FromException(e);
            }
        }

        /// <summary>
        /// Returns one branch, identified by its GUID, from the workbench's repository, or 404 with
        /// a message naming that branch when FindBranches.Get returns null.
        /// </summary>
        [HttpGet("{branchGuid:guid}")]
        [Produces("application/json")]
        [ProducesResponseType((int)HttpStatusCode.OK, Type = typeof(WorkbenchBranchModel))]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        public IActionResult GetBranch(
            string? organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            Guid branchGuid)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall serverMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID sePid = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    serverMethodCall);

                if (sePid == null)
                    return Unauthorized();

                RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    sePid,
                    serverMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    sePid,
                    "get workbench branch",
                    string.Empty);

                WorkbenchBranchModel? branchModel = FindBranches.Get(
                    organizationName,
                    repId,
                    branchGuid,
                    sePid,
                    serverMethodCall);

                // Two distinct 404s are possible in this action: an earlier one naming the
                // workbench, and this one naming the branch.
                return branchModel == null ?
                    BuildBranchNotFoundResult(branchGuid) :
                    Ok(branchModel);
            }
            catch (Exception e)
            {
                return BuildProblemResult.FromException(e);
            }
        }

        /// <summary>
        /// Deletes a branch and answers 204 with no body. The branch GUID is first translated to
        /// the numeric id that DeleteBranch.Delete works with, so an unknown GUID gives 404 before
        /// anything is tracked or deleted.
        /// </summary>
        [HttpDelete("{branchGuid:guid}")]
        [ProducesResponseType((int)HttpStatusCode.NoContent)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        public IActionResult DeleteBranch(
            string? organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            Guid branchGuid)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall serverMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID sePid = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    serverMethodCall);

                if (sePid == null)
                    return Unauthorized();

                RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    sePid,
                    serverMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                // A false result means the GUID matched no branch in this repository; the out id
                // is used only on success.
                if (!FindBranches.TryGetId(
                    organizationName,
                    repId,
                    branchGuid,
                    sePid,
                    serverMethodCall,
                    out long id))
                {
                    return BuildBranchNotFoundResult(branchGuid);
                }

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    sePid,
                    "delete workbench branch",
                    string.Empty);

                // Fully qualified because DeleteBranch is also this action's name.
                WebAdmin.WorkbenchApi.Controllers.DeleteBranch.Delete(
                    organizationName,
                    repId,
                    id,
                    sePid,
                    serverMethodCall);

                return NoContent();
            }
            catch (Exception e)
            {
                return BuildProblemResult.FromException(e);
            }
        }

        /// <summary>
        /// Promotes a branch and returns the resulting branch model with 200. Like delete, it maps
        /// the GUID to a numeric id first; server errors raised during the promotion are mapped by
        /// their key to 404, 409 or a generic problem.
        /// </summary>
        [HttpPost("{branchGuid:guid}/promote")]
        [Produces("application/json")]
        [ProducesResponseType((int)HttpStatusCode.OK, Type = typeof(WorkbenchBranchModel))]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesResponseType((int)HttpStatusCode.Conflict)]
        public IActionResult PromoteBranch(
            string? organizationName,
            Guid? projectGuid,
            Guid workbenchGuid,
            Guid branchGuid)
        {
            try
            {
                if (organizationName == null)
                    organizationName = string.Empty;

                PlasticMethodCall serverMethodCall =
                    PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID sePid = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    organizationName,
                    serverMethodCall);

                if (sePid == null)
                    return Unauthorized();

                RepId repId = GetWorkbenchRepId.Get(
                    organizationName,
                    projectGuid,
                    workbenchGuid,
                    sePid,
                    serverMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return WorkbenchNotFoundResult.Build(workbenchGuid);

                if (!FindBranches.TryGetId(
                    organizationName,
                    repId,
                    branchGuid,
                    sePid,
                    serverMethodCall,
                    out long id))
                {
                    return BuildBranchNotFoundResult(branchGuid);
                }

                TrackEvent.TrackPlasticFeatureUseEvent(
                    organizationName,
                    sePid,
                    "promote workbench branch",
                    string.Empty);

                // Fully qualified to avoid the PromoteBranch action name; the helper's result
                // becomes the response body directly.
                return Ok(WebAdmin.WorkbenchApi.Controllers.PromoteBranch.Promote(
                    organizationName,
                    repId,
                    id,
                    sePid,
                    serverMethodCall));
            }
            catch (CmException e)
            {
                // The CmException handler must come before the general one, because C# rejects a
                // catch for a derived type placed after its base. KeyMessage picks the response,
                // so a BR_NOT_FOUND raised by the promotion still yields 404 rather than a generic
                // error.
                switch (e.KeyMessage)
                {
                    case "BR_NOT_FOUND":
                        return BuildProblemResult.FromNotFoundMessage(e.Message);

                    case "BRANCH_PROMOTE_CONFLICT":
                        // The conflict key itself goes into Type, so clients can match on
                        // "BRANCH_PROMOTE_CONFLICT", while Detail carries the server's message.
                        return BuildProblemResult.BuildFromProblemDetails(
                            new ProblemDetails
                            {
                                Status = StatusCodes.Status409Conflict,
                                Detail = e.Message,
                                Title = "Promote conflict",
                                Type = e.KeyMessage
                            });

                    default:
                        // Any other key falls back to the same exception mapping as the general
                        // catch.
                        return BuildProblemResult.FromException(e);
                }
            }
            catch (Exception e)
            {
                return BuildProblemResult.FromException(e);
            }
        }

        /// <summary>
        /// Shared by get, delete and promote, so all three word a missing branch the same way:
        /// "Branch '&lt;guid&gt;' doesn't exist."
        /// </summary>
        static ObjectResult BuildBranchNotFoundResult(Guid branchGuid)
        {
            return BuildProblemResult.FromNotFoundMessage(
                $"Branch '{branchGuid}' doesn't exist.");
        }

        /// <summary>
        /// Set once in the constructor and only read afterwards.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
