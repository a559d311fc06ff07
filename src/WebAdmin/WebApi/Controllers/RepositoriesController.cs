/*
 * ASP.NET Core API controller that lists, reads, creates, renames, deletes and clones repositories
 * and edits their permissions. Each action follows the same sequence: it pulls the
 * PlasticMethodCall stored on the HttpContext, authenticates the request against the organization
 * to get a SEID, and only then delegates to the injected query objects, passing that SEID and
 * method call along. A null SEID short-circuits the action before any repository work. Exceptions
 * are caught per action and turned into responses, through Errors for most endpoints and through
 * BuildProblemResult for the name-validation and clone endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using PlasticGui.WebApi.Responses;

using PlasticPipe.Server;

using WebAdmin.WebApi;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;

using ErrorResponse = WebAdmin.WebApi.Models.ErrorResponse;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Every route is rooted at api/v1 and exchanges JSON; the controller keeps no per-request
    /// state, only the four injected dependencies below.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class RepositoriesController : ControllerBase
    {
        /// <summary>
        /// Turns the HTTP context, organization name and method call into a SEID; a null result
        /// means the request is rejected.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;
        /// <summary>
        /// Used only while editing permissions, to resolve user and group names into SEIDs.
        /// </summary>
        readonly IUsersQuery mUsersQuery;
        /// <summary>
        /// Applies each resolved permission change in PatchPermissions.
        /// </summary>
        readonly IPermissionsQuery mPermissionsQuery;
        /// <summary>
        /// Backend for repository lookups, creation, rename, delete, hash algorithm and clone
        /// operations.
        /// </summary>
        readonly IRepositoriesQuery mRepositoriesQuery;

        /// <summary>
        /// Dependencies are stored as given with no null checks, so a missing one only shows up
        /// when an action first uses it.
        /// </summary>
        public RepositoriesController(
            IRepositoriesQuery repositoriesQuery,
            IUsersQuery usersQuery,
            IPermissionsQuery permissionsQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mUsersQuery = usersQuery;
            mPermissionsQuery = permissionsQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet]
        [Route("repos")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<RepositoryModel>))]
        public IActionResult GetAll()
        {
            // The org-less route reuses the organization overload with an empty name; what an
            // empty organization means is left to the authenticator and the query.
            return GetAll(string.Empty);
        }

        [HttpGet]
        [Route("organizations/{orgName}/repos/{repoName}")]
        [ProducesResponseType(200, Type = typeof(RepositoryModel))]
        public IActionResult GetRepositoryByName(
            [FromRoute] string orgName,
            [FromRoute] string repoName)
        {
            // Everything, including authentication, runs inside the try so any exception becomes
            // an error response instead of reaching the middleware.
            try
            {
                // The method call was placed on the HttpContext earlier in the pipeline and is
                // passed to every downstream call of this action.
                var plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                // Authentication is scoped to the organization in the route; a null SEID stops the
                // action before the repository is looked up.
                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);
                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                var repoModel = mRepositoriesQuery.GetRepositoryByName(
                    orgName, repoName, seid, plasticMethodCall);

                // A null model means the repository was not found; the error echoes the name
                // exactly as it appeared in the route.
                if (repoModel == null)
                    return Errors.BuildRepoNotFoundError(repoName);

                return Ok(repoModel);
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        [HttpGet]
        [Route("organizations/{orgName}/repos/by-guid/{repoGuidParameter}")]
        [ProducesResponseType(200, Type = typeof(RepositoryModel))]
        public IActionResult GetRepositoryByGuid(
            [FromRoute] string orgName,
            [FromRoute] string repoGuidParameter)
        {
            try
            {
                var plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);
                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // The guid is parsed only after authentication, so an unauthenticated caller gets
                // the token error even for a malformed guid. The thrown BadHttpRequestException is
                // caught below and turned into a response by BuildExceptionError.
                if (!Guid.TryParse(repoGuidParameter, out Guid repoGuid))
                    throw new BadHttpRequestException("Invalid repository guid");

                var repoModel = mRepositoriesQuery.GetRepositoryByGuid(
                    orgName, repoGuid, seid, plasticMethodCall);
                // The not-found error reports the raw route text, not the parsed guid.
                if (repoModel == null)
                    return Errors.BuildRepoNotFoundError(repoGuidParameter);

                return Ok(repoModel);
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        [HttpPatch]
        [Route("organizations/{orgName}/repos/by-guid/{repoGuidParameter}")]
        [ProducesResponseType(200, Type = typeof(RepositoryModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult UpdateByGuid(
            [FromRoute] string orgName,
            [FromRoute] string repoGuidParameter,
            [FromBody] UpdateRepositoryRequest request)
        {
            try
            {
                // Body validation runs before authentication, so a malformed body is reported even
                // when the token is bad.
                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                var plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);
                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                if (!Guid.TryParse(repoGuidParameter, out Guid repoGuid))
                    throw new BadHttpRequestException("Invalid repository guid");

                // The repository must exist before a rename; its model also supplies the RepId the
                // rename needs.
                var repoModel = mRepositoriesQuery.GetRepositoryByGuid(
                    orgName, repoGuid, seid, plasticMethodCall);
                if (repoModel == null)
                    return Errors.BuildRepoNotFoundError(repoGuidParameter);

                // Name is the only field acted on; with a null Name nothing changes and the
                // current model is returned. The rename runs first and the local model is updated
                // afterwards so the response shows the new name without another lookup; if Rename
                // throws, the catch answers instead.
                if (request.Name != null)
                {
                    mRepositoriesQuery.Rename(orgName, repoModel.RepId, request.Name, seid, plasticMethodCall);
                    repoModel.Name = request.Name;
                }

                return Ok(repoModel);
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        [HttpGet]
        [Route("organizations/{orgName}/repos")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<RepositoryModel>))]
        public IActionResult GetAll(
            [FromRoute] string orgName)
        {
            try
            {
                var plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
                // Same authentication step as the other actions; the SEID is then passed to the
                // listing query.
                SEID seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                var repositories = mRepositoriesQuery.GetAllRepositoryModelForUser(orgName, seid, plasticMethodCall);
                // ToList enumerates inside the try, so an exception thrown while enumerating is
                // handled here rather than during serialization after the action has returned.
                return Ok(repositories.ToList());
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        [HttpPatch]
        [Route("organizations/{orgName}/repos/{repoName}")]
        [ProducesResponseType(200, Type = typeof(RepositoryModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Update(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] UpdateRepositoryRequest request)
        {
            try
            {
                // Same flow as UpdateByGuid, except the repository is located by the name in the
                // route.
                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                var plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);
                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                var repoModel = mRepositoriesQuery.GetRepositoryByName(
                    orgName, repoName, seid, plasticMethodCall);
                if (repoModel == null)
                    return Errors.BuildRepoNotFoundError(repoName);

                if (request.Name != null)
                {
                    mRepositoriesQuery.Rename(orgName, repoModel.RepId, request.Name, seid, plasticMethodCall);
                    repoModel.Name = request.Name;
                }

                return Ok(repoModel);
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        [HttpDelete]
        [Route("organizations/{orgName}/repos/{repoName}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Delete(
            [FromRoute] string orgName,
            [FromRoute] string repoName)
        {
            try
            {
                // Only route strings are bound here, so this check guards model binding of those
                // values.
                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                var plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);
                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // GetId reports an unknown repository as RepId.Invalid rather than throwing; in
                // that case the delete is skipped.
                var repId = mRepositoriesQuery.GetId(orgName, repoName, seid, plasticMethodCall);

                if (!repId.Equals(RepId.Invalid))
                    mRepositoriesQuery.Delete(orgName, repId, seid, plasticMethodCall);

                // NoContent is returned whether or not anything was deleted, so deleting a missing
                // repository looks the same as a successful delete.
                return NoContent();
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        [HttpPost]
        [Route("organizations/{orgName}/repos")]
        public IActionResult Create(
            [FromRoute] string orgName,
            [FromBody] CreateRepositoryModel request)
        {
            // The three create routes differ only in the RepositoryType handed to
            // DoCreateRepository.
            return DoCreateRepository(orgName, request, RepositoryType.VCS);
        }

        [HttpPost]
        [Route("organizations/{orgName}/repos/build-artifacts")]
        public IActionResult CreateBuildArtifactsRepository(
            [FromRoute] string orgName,
            [FromBody] CreateRepositoryModel request)
        {
            return DoCreateRepository(orgName, request, RepositoryType.BuildArtifacts);
        }

        [HttpPost]
        [Route("organizations/{orgName}/repos/build-cache")]
        public IActionResult CreateBuildCacheRepository(
            [FromRoute] string orgName,
            [FromBody] CreateRepositoryModel request)
        {
            return DoCreateRepository(orgName, request, RepositoryType.BuildCache);
        }

        /// <summary>
        /// Shared create path: it checks the name, authenticates, then creates the repository of
        /// the given type and returns the created model with 200. A null Name throws inside the try
        /// and is reported through BuildExceptionError.
        /// </summary>
        IActionResult DoCreateRepository(string orgName, CreateRepositoryModel request, RepositoryType repoType)
        {
            try
            {
                // IndexOfAny returns the position of the first forbidden character, or -1 when
                // none occurs, so any forbidden character rejects the name before authentication.
                // The message lists the whole forbidden set joined with commas.
                if (request.Name.IndexOfAny(InvalidChars.ForRepositoryNames) != -1)
                {
                    return BuildProblemResult.FromBadRequestMessage(
                        "Name cannot contain any of the following characters: " + string.Join(
                            ',', InvalidChars.ForRepositoryNames));
                }

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
                SEID seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // The repository type decides which kind of repository the query creates; the
                // organization comes from the route.
                var repository = mRepositoriesQuery.Create(orgName, request.Name, repoType, seid, plasticMethodCall);
                return Ok(repository);
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        [HttpGet]
        [Route("organizations/{orgName}/repos/{repoName}/is-valid")]
        public IActionResult IsValid(
            [FromRoute] string orgName,
            [FromRoute] string repoName)
        {
            try
            {
                var plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);

                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // Any return value is not used; this endpoint signals a problem only when the call
                // throws, and otherwise answers an empty 200. Note that the method call comes
                // before the SEID in this call.
                mRepositoriesQuery.IsValid(orgName, repoName, plasticMethodCall, seid);

                return Ok();
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        [HttpGet]
        [Route("organizations/{orgName}/repos/{repoName}/hash-algorithm")]
        [ProducesResponseType(200, Type = typeof(HashAlgorithmResponse))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetHashAlgorithm(
            [FromRoute] string orgName,
            [FromRoute] string repoName)
        {
            try
            {
                var plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);
                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // The query's algorithm value is wrapped in a HashAlgorithmResponse so the body
                // has a fixed shape.
                var response = new HashAlgorithmResponse(
                    mRepositoriesQuery.GetHashAlgorithm(orgName, repoName, seid, plasticMethodCall));
                return Ok(response);
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        [HttpPatch]
        [Route("repos/{repo}/permissions")]
        [ProducesResponseType(200, Type = typeof(void))]
        [ProducesResponseType(400, Type = typeof(ErrorResponse))]
        [ProducesResponseType(401, Type = typeof(ErrorResponse))]
        [ProducesResponseType(404, Type = typeof(ErrorResponse))]
        [ProducesResponseType(500, Type = typeof(ErrorResponse))]
        public IActionResult PatchPermissions(
            [FromRoute] string repo,
            [FromBody] EditRepositoryPermissionsRequest? request)
        {
            // The org-less route forwards to the organization overload with an empty organization
            // name.
            return PatchPermissions(string.Empty, repo, request);
        }

        [HttpPatch]
        [Route("organizations/{orgName}/repos/{repo}/permissions")]
        [ProducesResponseType(200, Type = typeof(void))]
        [ProducesResponseType(400, Type = typeof(ErrorResponse))]
        [ProducesResponseType(401, Type = typeof(ErrorResponse))]
        [ProducesResponseType(404, Type = typeof(ErrorResponse))]
        [ProducesResponseType(500, Type = typeof(ErrorResponse))]
        public IActionResult PatchPermissions(
            [FromRoute] string orgName,
            [FromRoute] string repo,
            [FromBody] EditRepositoryPermissionsRequest? request)
        {
            try
            {
                var plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, orgName, plasticMethodCall);
                if (seid == null)
                    return Errors.BuildInvalidApiTokenError();

                // An empty repo argument is rejected after authentication, so the token is always
                // checked first.
                if (string.IsNullOrEmpty(repo))
                {
                    return Errors.BuildBadRequestError(
                        $"The 'repo' argument was not specified");
                }

                // repo may be a guid or a name. A value that parses as a guid is looked up by guid
                // first. If it does not parse, or no repository has that guid, the lookup falls
                // back to the name, so a repository whose name looks like a guid is still found.
                RepositoryInfo? repositoryInfo = null;
                if (Guid.TryParse(repo, out Guid repoGuid))
                {
                    repositoryInfo = RepositoriesQuery.GetRepositoryInfoByGuid(orgName, repoGuid, seid, plasticMethodCall);
                }

                if (repositoryInfo == null)
                {
                    repositoryInfo = RepositoriesQuery.GetRepositoryInfoByName(orgName, repo, seid, plasticMethodCall);
                }

                if (repositoryInfo == null)
                    return Errors.BuildRepoNotFoundError(repo);

                // The body is checked only after the repository has been resolved, so an unknown
                // repository is reported ahead of an empty or null request.
                if (request?.PermissionsToEdit == null || request.PermissionsToEdit.Count == 0)
                {
                    return Errors.BuildBadRequestError(
                        $"No permissions specified");
                }

                // All entries are validated and resolved before any change is applied, so a bad
                // entry or an unknown identity leaves the permissions untouched.
                var changesToApply = new List<NewPermissionsWithSolvedSeid>();
                var requestsWithMissingSeids = new List<EditRepositoryPermissionsRequest.SeidWithPermissions>();

                foreach (var permissionsRequest in request.PermissionsToEdit)
                {
                    // The first entry that names both or neither of user and group ends the
                    // request at once with that entry's message.
                    if (!IsValidRequest(permissionsRequest, out string invalidRequestErrorMessage))
                    {
                        return Errors.BuildBadRequestError(invalidRequestErrorMessage);
                    }

                    var change = NewPermissionsWithSolvedSeid.FromRequest(orgName, permissionsRequest, mUsersQuery);

                    if (change != null)
                    {
                        changesToApply.Add(change);
                    }
                    else
                    {
                        // Unresolved identities are collected rather than rejected one by one, so
                        // a single error can list every missing user and group.
                        requestsWithMissingSeids.Add(permissionsRequest);
                    }
                }

                if (requestsWithMissingSeids.Any())
                {
                    return Errors.BuildResult(HttpStatusCode.BadRequest, BuildMissingSeidsErrorResponse(requestsWithMissingSeids));
                }

                // Changes are applied one at a time in request order; if SetPermissions throws
                // partway, the earlier changes stay applied and the catch reports the error.
                foreach (var change in changesToApply)
                {
                    mPermissionsQuery.SetPermissions(
                        orgName,
                        repositoryInfo,
                        change.SolvedSeid,
                        change.Granted,
                        change.Denied,
                        change.OverrideGranted,
                        change.OverrideDenied,
                        seid,
                        plasticMethodCall);
                }

                return Ok();
            }
            catch (Exception e)
            {
                return Errors.BuildExceptionError(e);
            }
        }

        [HttpPost]
        [Route("organizations/{organizationName}/clone")]
        [ProducesResponseType(201, Type = typeof(CloneRepositoryResponse))]
        [ProducesResponseType(400, Type = typeof(ProblemDetails))]
        [ProducesResponseType(401, Type = typeof(ProblemDetails))]
        [ProducesResponseType(404, Type = typeof(ProblemDetails))]
        [ProducesResponseType(500, Type = typeof(ProblemDetails))]
        public IActionResult CloneRepository(
            [FromRoute] string organizationName,
            [FromBody] CloneRepositoryBody body)
        {
            try
            {
                // RepositoryName is optional; when it is null the character check is skipped and
                // the name is left to StartClone.
                if (body.RepositoryName != null &&
                    body.RepositoryName.IndexOfAny(InvalidChars.ForRepositoryNames) != -1)
                {
                    return BuildProblemResult.FromBadRequestMessage(
                        "Name cannot contain any of the following characters: " + string.Join(
                            ',', InvalidChars.ForRepositoryNames));
                }

                var plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, organizationName, plasticMethodCall);
                // Unlike the other endpoints, clone actions answer a plain Unauthorized (401)
                // instead of the Errors helper.
                if (seid == null)
                    return Unauthorized();

                // This SEID carries the credentials given for the clone source in the body. It is
                // passed separately from the caller's own SEID, which authenticated the local
                // organization.
                var credentialsSeid = new SEID(body.Source.Credentials.User, false, body.Source.Credentials.Token);

                // StartClone returns the new repository together with a clone guid; that guid is
                // what the status endpoint takes in its route.
                var (repository, cloneGuid) = mRepositoriesQuery.StartClone(
                    organizationName, body.RepositoryName, body.Source.Server,
                    body.Source.RepositoryGuid, body.Source.RepositoryName,
                    body.Source.BranchGuid, body.Source.BranchName,
                    credentialsSeid, seid, plasticMethodCall);

                // Responds 201 with a location that points at GetRepositoryByName, built from the
                // repository's actual name, which may differ from the body when no name was given.
                return CreatedAtAction(
                    actionName: nameof(GetRepositoryByName),
                    routeValues: new { orgName = organizationName, repoName = repository.Name },
                    value: new CloneRepositoryResponse(repository, cloneGuid));
            }
            catch (Exception e)
            {
                return BuildProblemResult.FromException(e);
            }
        }

        /// <summary>
        /// The guid route constraint means a status URL with a non-guid segment does not match this
        /// action at all.
        /// </summary>
        [HttpGet]
        [Route("organizations/{organizationName}/repos/{repositoryName}/clone/{cloneGuid:guid}/status")]
        [ProducesResponseType(201, Type = typeof(CloneRepositoryStatusResponse))]
        [ProducesResponseType(400, Type = typeof(ProblemDetails))]
        [ProducesResponseType(401, Type = typeof(ProblemDetails))]
        [ProducesResponseType(404, Type = typeof(ProblemDetails))]
        [ProducesResponseType(500, Type = typeof(ProblemDetails))]
        public IActionResult GetCloneRepositoryStatus(
            [FromRoute] string organizationName,
            [FromRoute] string repositoryName,
            [FromRoute] Guid cloneGuid)
        {
            try
            {
                var plasticMethodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);

                var seid = mAuthenticateRequest.Authenticate(HttpContext, organizationName, plasticMethodCall);
                if (seid == null)
                    return Unauthorized();

                var status = mRepositoriesQuery.GetCloneStatus(
                    organizationName, cloneGuid, seid, plasticMethodCall);

                // Error maps to Error, OperationAbandoned to Cancelled and OperationFinished to
                // Cloned. Every other replication status, including any unforeseen value, is
                // reported as Cloning.
                CloneStatus cloneStatus = status.Status switch
                {
                    EnumReplicationStatus.Error => CloneStatus.Error,
                    EnumReplicationStatus.OperationAbandoned => CloneStatus.Cancelled,
                    EnumReplicationStatus.OperationFinished => CloneStatus.Cloned,
                    _ => CloneStatus.Cloning,
                };

                return Ok(new CloneRepositoryStatusResponse(cloneStatus));
            }
            catch (Exception e)
            {
                return BuildProblemResult.FromException(e);
            }
        }

        /// <summary>
        /// An entry is valid only when exactly one of User and Group is non-empty; an empty string
        /// counts as absent. For example, User "dev" with Group "" passes, while both set or both
        /// empty fail. On success errorMessage is set to an empty string.
        /// </summary>
        static bool IsValidRequest(EditRepositoryPermissionsRequest.SeidWithPermissions request, out string errorMessage)
        {
            if (!string.IsNullOrEmpty(request.User) && !string.IsNullOrEmpty(request.Group))
            {
                errorMessage = $"Can't specify both 'user' and 'group' at the same time";
                return false;
            }
            if (string.IsNullOrEmpty(request.User) && string.IsNullOrEmpty(request.Group))
            {
                errorMessage = $"Must specify either 'user' or 'group'";
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Builds one message for all identities that could not be resolved, with separators only
        /// between items. For example, a missing user u1 and group g1 give: Could not find the
        /// following users or groups: user 'u1', group 'g1'.
        /// </summary>
        static string BuildMissingSeidsErrorResponse(List<EditRepositoryPermissionsRequest.SeidWithPermissions> requestsWithMissingSeids)
        {
            var sb = new StringBuilder();
            sb.Append("Could not find the following users or groups: ");

            for (int i = 0; i < requestsWithMissingSeids.Count; i++)
            {
                var request = requestsWithMissingSeids[i];
                // User takes precedence when it is set; after IsValidRequest only one of the two
                // is ever set.
                string identityName = !string.IsNullOrEmpty(request.User) ? $"user '{request.User}'" : $"group '{request.Group}'";
                sb.Append(identityName);
                if (i != requestsWithMissingSeids.Count - 1)
                {
                    sb.Append(", ");
                }
            }

            sb.Append('.');

            return sb.ToString();
        }

        /// <summary>
        /// Pairs a resolved SEID with the four permission sets of one request entry. The private
        /// constructor means instances come only from FromRequest, and the required SolvedSeid must
        /// always be set.
        /// </summary>
        class NewPermissionsWithSolvedSeid
        {
            internal required SEID SolvedSeid { get; set; }
            internal Permissions Granted { get; private set; }
            internal Permissions Denied { get; private set; }
            internal Permissions OverrideGranted { get; private set; }
            internal Permissions OverrideDenied { get; private set; }

            /// <summary>
            /// Resolves the entry's user or group name within the organization, passing false for a
            /// user and true for a group. The four permission values are cast directly to
            /// Permissions. Returns null when the name resolves to no SEID, which the caller
            /// records as missing.
            /// </summary>
            public static NewPermissionsWithSolvedSeid? FromRequest(string organization, EditRepositoryPermissionsRequest.SeidWithPermissions request, IUsersQuery usersQuery)
            {
                SEID? seid = null;

                if (!string.IsNullOrEmpty(request.User))
                {
                    seid = usersQuery.GetSeidFromName(organization, request.User, false);
                }
                // Both checks are plain ifs; because IsValidRequest has already ensured exactly
                // one name is present, only one lookup runs.
                if (!string.IsNullOrEmpty(request.Group))
                {
                    seid = usersQuery.GetSeidFromName(organization, request.Group, true);
                }

                if (seid == null)
                {
                    return null;
                }

                return new()
                {
                    SolvedSeid = seid,
                    Granted = (Permissions)request.NewPermissionSet.Granted,
                    Denied = (Permissions)request.NewPermissionSet.Denied,
                    OverrideGranted = (Permissions)request.NewPermissionSet.OverrideGranted,
                    OverrideDenied = (Permissions)request.NewPermissionSet.OverrideDenied
                };
            }

            /// <summary>
            /// Private so that instances can be built only through FromRequest's object
            /// initializer.
            /// </summary>
            NewPermissionsWithSolvedSeid()
            {
            }
        }
    }
}
