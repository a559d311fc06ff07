/*
 * Serves the code review part of the web API under api/v1, with endpoints to list, read, create,
 * update and remove code reviews, their comments and their reviewers. Most endpoints come in
 * pairs: a route without an organization that forwards to its organization-scoped twin with an
 * empty organization name, and the scoped overload that does the work. Every working overload runs
 * the same sequence: it turns a null organization into an empty string, checks model state where
 * it binds a body, takes the PlasticMethodCall stored on the HttpContext, authenticates to get a
 * user token, and resolves the repository name to a RepId. Only then does it call the matching
 * ICodeReviewsQuery operation, passing the organization, RepId, token and method call along. A
 * null token, an invalid RepId, a null result and thrown exceptions are each turned into an error
 * response by the Errors helpers.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.WebApi.Models;
using PlasticPipe.Server;
using Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Attribute routing puts every action under api/v1, and the Consumes and Produces attributes
    /// declare JSON for request and response bodies. The controller keeps no per-request state in
    /// fields. It holds only the three injected services, so each request gets all it needs from
    /// its route, query, body and HttpContext.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class CodeReviewsController : Microsoft.AspNetCore.Mvc.ControllerBase
    {
        /// <summary>
        /// Receives the repository lookup, the code review operations and the request authenticator
        /// through dependency injection. All three are stored unchanged and shared by every action
        /// in the controller.
        /// </summary>
        public CodeReviewsController(
            IRepositoriesQuery repositoriesQuery,
            ICodeReviewsQuery codeReviewsQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mCodeReviewsQuery = codeReviewsQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Route for callers with no organization. It has the same query parameters as the scoped
        /// route and shares its body by forwarding.
        /// </summary>
        [HttpGet("repos/{repoName}/codereviews")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<CodeReviewModel>))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAll(
            [FromRoute] string repoName,
            [FromQuery] DateTimeOffset? start,
            [FromQuery] DateTimeOffset? end,
            [FromQuery] CodeReviewFilter filter = CodeReviewFilter.AssignedToMe)
        {
            // The empty string stands for "no organization", and it flows unchanged into
            // authentication, repository lookup and the query call.
            return GetAll(
                string.Empty,
                repoName,
                start,
                end,
                filter);
        }

        /// <summary>
        /// Lists the code reviews of one repository. The start and end bounds are optional, and
        /// when the query string has no filter, model binding uses the AssignedToMe default.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/codereviews")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<CodeReviewModel>))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetAll(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromQuery] DateTimeOffset? start,
            [FromQuery] DateTimeOffset? end,
            [FromQuery] CodeReviewFilter filter = CodeReviewFilter.AssignedToMe)
        {
            // Any exception thrown while authenticating, resolving the repository or querying is
            // caught below and becomes an error response instead of escaping the action.
            try
            {
                // The forwarding overloads already pass an empty string. This check also covers a
                // null reaching the action any other way, so the calls below never receive a null
                // organization.
                if (orgName == null)
                    orgName = string.Empty;

                // The method call object is read before authentication because Authenticate, GetId
                // and the query calls all take it as an argument, so one request uses the same
                // instance from start to end.
                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                // A null token means the request could not be authenticated for this organization,
                // and the next check stops the action before any repository is touched.
                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                // Returned before the repository lookup, so an unauthenticated caller gets the
                // token error, not a repository-not-found error, even for a name that does not
                // exist.
                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                // The repository is resolved with the caller's token, so the lookup runs as the
                // authenticated user and not as a service identity.
                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                // RepId.Invalid is the sentinel for an unresolved name, and it is compared with
                // Equals, not with reference equality.
                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The nullable start and end offsets go through UtcDate.GetFromOffset before they
                // reach the query. The query result goes straight into Ok, with no null check in
                // this action.
                return Ok(mCodeReviewsQuery.GetAll(
                    orgName, repId, repoName, 
                    UtcDate.GetFromOffset(start), UtcDate.GetFromOffset(end),
                    filter,
                    userToken, 
                    plasticMethodCall));
            }
            catch (Exception ex)
            {
                // Every exception type is mapped the same way here. This action has no separate
                // branch for argument errors.
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Route without an organization. It binds only the review id, so the merge-related query
        /// flags cannot be set through it.
        /// </summary>
        [HttpGet("repos/{repoName}/codereview/{codeReviewId:long}")]
        [ProducesResponseType(200, Type = typeof(CodeReviewModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Get(
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId)
        {
            // The two false values switch off the merge-allowed and merge-info parts. A caller who
            // needs them must use the organization-scoped route.
            return Get(
                string.Empty,
                repoName,
                codeReviewId,
                false,
                false);
        }

        /// <summary>
        /// Reads a single code review. The long route constraint rejects a non-numeric id during
        /// routing, so such a request never reaches the action. The two optional query flags are
        /// handed to the query unchanged.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}")]
        [ProducesResponseType(200, Type = typeof(CodeReviewModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Get(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromQuery] bool includeMergeAllowed = false,
            [FromQuery] bool includeMergeInfo = false)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The repository name is passed along with its RepId, and the two include flags go
                // last, in the order the query method expects.
                CodeReviewModel codeReview = mCodeReviewsQuery.Get(orgName, repId, repoName,
                    codeReviewId, userToken, plasticMethodCall,
                    includeMergeAllowed, includeMergeInfo);

                // A null model means the query found no review with this id in the resolved
                // repository. The response names the id the client asked for.
                if(codeReview == null)
                {
                    return Errors.BuildReviewNotFoundError(codeReviewId);
                }

                return Ok(codeReview);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Route without an organization for creating a review. The CreateCodeReviewModel comes
        /// from the JSON body.
        /// </summary>
        [HttpPost("repos/{repoName}/codereview")]
        [ProducesResponseType(200, Type = typeof(CodeReviewModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Create(
            [FromRoute] string repoName,
            [FromBody] CreateCodeReviewModel model)
        {
            // Forwards with an empty organization, so model validation and authentication run only
            // in the scoped overload.
            return Create(
                string.Empty,
                repoName,
                model);
        }

        /// <summary>
        /// Creates a code review in the given repository and returns the created model.
        /// </summary>
        [HttpPost("organizations/{orgName}/repos/{repoName}/codereview")]
        [ProducesResponseType(200, Type = typeof(CodeReviewModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Create(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromBody] CreateCodeReviewModel model)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                // Model state is checked before authentication. An invalid body therefore gets a
                // model-state error even when the API token is missing or wrong, and no
                // authentication call is made for it.
                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The query gets the whole body model, and the object the review is about is
                // described by model.Object.
                CodeReviewModel result = mCodeReviewsQuery.Create(orgName, repId, repoName, model, userToken, plasticMethodCall);

                // A null result is reported as a bad request that names the target's Type and Spec
                // from the request body. For example, a Type of branch with a Spec of /main gives
                // "The branch /main cannot be found."
                if (result == null)
                    return Errors.BuildBadRequestError(
                        "The {0} {1} cannot be found.",
                        model.Object.Type, model.Object.Spec);

                // On success the response body is the model returned by the query, not the request
                // model.
                return Ok(result);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Route without an organization for updating a review by id. The changes arrive in an
        /// UpdateCodeReviewModel body.
        /// </summary>
        [HttpPut("repos/{repoName}/codereview/{codeReviewId:long}")]
        [ProducesResponseType(200, Type = typeof(CodeReviewModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Update(
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromBody] UpdateCodeReviewModel model)
        {
            // Forwards the review id and body unchanged with an empty organization.
            return Update(
                string.Empty,
                repoName,
                codeReviewId,
                model);
        }

        /// <summary>
        /// Updates an existing code review and returns its new state.
        /// </summary>
        [HttpPut("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}")]
        [ProducesResponseType(200, Type = typeof(CodeReviewModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Update(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromBody] UpdateCodeReviewModel model)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                // As in Create, body validation comes before authentication and the repository
                // lookup.
                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The repository name, review id and whole update model are all passed to the
                // query, which returns the updated review or null.
                CodeReviewModel result = mCodeReviewsQuery.Update(orgName, repId, repoName, codeReviewId, model,
                    userToken, plasticMethodCall);

                // A null result becomes a 400 that names the review id. It is not a 404, so a
                // client cannot tell "not found" from other bad requests by status code alone.
                return result == null ?
                    Errors.BuildBadRequestError(
                        "The code review {0} was not found.",
                        codeReviewId) :
                    Ok(result);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Route without an organization for deleting a review. The response body is empty on
        /// success.
        /// </summary>
        [HttpDelete("repos/{repoName}/codereview/{codeReviewId:long}")]
        [ProducesResponseType(200, Type = typeof(void))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Remove(
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId)
        {
            // Forwards with an empty organization and no query options.
            return Remove(
                string.Empty,
                repoName,
                codeReviewId);
        }

        /// <summary>
        /// Deletes a code review. The only return value of the query call is whether it throws.
        /// </summary>
        [HttpDelete("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}")]
        [ProducesResponseType(200, Type = typeof(void))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult Remove(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The query's outcome is not inspected. Any failure has to surface as an exception
                // for the catch block to report it, and otherwise the caller gets 200.
                mCodeReviewsQuery.Remove(orgName, repId, codeReviewId, userToken, plasticMethodCall);

                // Ok with no argument sends an empty 200 response, which matches the declared void
                // response type.
                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Lists the comments of a review. Unlike most actions here, it is declared only on the
        /// organization-scoped route.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}/comment")]
        [ProducesResponseType(200, Type = typeof(CodeReviewCommentsModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetComments(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The query's comment collection is wrapped in a CodeReviewCommentsModel, so the
                // JSON body is an object with a Comments property rather than a bare array.
                CodeReviewCommentsModel result = new CodeReviewCommentsModel()
                {
                    Comments = mCodeReviewsQuery.GetComments(
                        orgName, repId, codeReviewId, userToken, plasticMethodCall)
                };

                return Ok(result);
            }
            catch (Exception ex)
            {
                // An ArgumentException from the query becomes a 400 carrying the exception's own
                // message. Every other exception goes to the generic error builder.
                return ex is ArgumentException ?
                    Errors.BuildBadRequestError(ex.Message) :
                    Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Route without an organization for adding a comment to a review. The comment content
        /// comes from the body.
        /// </summary>
        [HttpPost("repos/{repoName}/codereview/{codeReviewId:long}/comment")]
        [ProducesResponseType(200, Type = typeof(CodeReviewCommentModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult CreateComment(
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromBody] CreateCodeReviewCommentModel model)
        {
            // Forwards the review id and comment model with an empty organization.
            return CreateComment(
                string.Empty,
                repoName,
                codeReviewId,
                model);
        }

        /// <summary>
        /// Adds a comment to a review and returns the created comment model.
        /// </summary>
        [HttpPost("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}/comment")]
        [ProducesResponseType(200, Type = typeof(CodeReviewCommentModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult CreateComment(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromBody] CreateCodeReviewCommentModel model)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The query result is wrapped in Ok directly, so whatever the query returns, null
                // included, is sent with status 200.
                return Ok(mCodeReviewsQuery.CreateComment(
                    orgName, repId, codeReviewId,
                    model, userToken, plasticMethodCall));
            }
            catch (Exception ex)
            {
                // As in GetComments, argument errors from the query become 400 responses with the
                // exception message, and everything else becomes a generic error.
                return ex is ArgumentException ?
                    Errors.BuildBadRequestError(ex.Message) :
                    Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Route without an organization for replying to an existing comment. It binds both the
        /// review id and the parent comment id from the path.
        /// </summary>
        [HttpPost("repos/{repoName}/codereview/{codeReviewId:long}/comment/{parentCommentId:long}/reply")]
        [ProducesResponseType(200, Type = typeof(CodeReviewCommentModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult CreateCommentReply(
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromRoute] long parentCommentId,
            [FromBody] CreateNewCodeReviewCommentReplyModel model)
        {
            // Forwards both ids and the reply model with an empty organization.
            return CreateCommentReply(
                string.Empty,
                repoName,
                codeReviewId,
                parentCommentId,
                model);
        }

        /// <summary>
        /// Creates a reply under the comment given by parentCommentId and returns the new comment.
        /// </summary>
        [HttpPost("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}/comment/{parentCommentId:long}/reply")]
        [ProducesResponseType(200, Type = typeof(CodeReviewCommentModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult CreateCommentReply(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromRoute] long parentCommentId,
            [FromBody] CreateNewCodeReviewCommentReplyModel model)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The reply is located through parentCommentId, which the query receives together
                // with the reply model.
                return Ok(mCodeReviewsQuery.CreateCommentReply(
                    orgName, repId, parentCommentId,
                    model, userToken, plasticMethodCall));
            }
            catch (Exception ex)
            {
                // Here every exception, ArgumentException included, goes to the generic error
                // builder.
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Route without an organization for editing one comment of a review.
        /// </summary>
        [HttpPut("repos/{repoName}/codereview/{codeReviewId:long}/comment/{codeReviewCommentId:long}")]
        [ProducesResponseType(200, Type = typeof(CodeReviewCommentModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult UpdateComment(
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromRoute] long codeReviewCommentId,
            [FromBody] UpdateCodeReviewCommentModel model)
        {
            // Forwards the review id, comment id and model with an empty organization.
            return UpdateComment(
                string.Empty,
                repoName,
                codeReviewId,
                codeReviewCommentId,
                model);
        }

        /// <summary>
        /// Edits the text of an existing comment and returns the updated comment.
        /// </summary>
        [HttpPut("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}/comment/{codeReviewCommentId:long}")]
        [ProducesResponseType(200, Type = typeof(CodeReviewCommentModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult UpdateComment(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromRoute] long codeReviewCommentId,
            [FromBody] UpdateCodeReviewCommentModel model)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // Only model.NewComment is taken from the body. Any other property of
                // UpdateCodeReviewCommentModel plays no part in the update.
                CodeReviewCommentModel result = mCodeReviewsQuery.UpdateComment(orgName, repId,
                    codeReviewId, codeReviewCommentId, model.NewComment,
                    userToken, plasticMethodCall);

                // A null result is reported as a 400 naming the comment id, following the same
                // pattern as Update.
                return result == null ?
                    Errors.BuildBadRequestError(
                        "The code review comment {0} was not found.",
                        codeReviewCommentId) :
                    Ok(result);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Route without an organization for deleting a comment. It has a codeReviewId segment, but
        /// the action binds only the comment id.
        /// </summary>
        [HttpDelete("repos/{repoName}/codereview/{codeReviewId:long}/comment/{codeReviewCommentId:long}")]
        [ProducesResponseType(200, Type = typeof(void))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult RemoveComment(
            [FromRoute] string repoName,
            [FromRoute] long codeReviewCommentId)
        {
            // Forwards the repository and comment id with an empty organization.
            return RemoveComment(
                string.Empty,
                repoName,
                codeReviewCommentId);
        }

        /// <summary>
        /// Deletes a comment. The comment id is the only identifier passed to the query besides the
        /// organization and repository.
        /// </summary>
        [HttpDelete("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}/comment/{codeReviewCommentId:long}")]
        [ProducesResponseType(200, Type = typeof(void))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult RemoveComment(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewCommentId)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // As in Remove, success is assumed unless the query throws, and the response is an
                // empty 200.
                mCodeReviewsQuery.RemoveComment(orgName, repId, codeReviewCommentId,
                    userToken, plasticMethodCall);

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Route without an organization for listing the reviewers of a review.
        /// </summary>
        [HttpGet("repos/{repoName}/codereview/{codeReviewId:long}/reviewers")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<CodeReviewerModel>))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetReviewers(
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId)
        {
            // Forwards the review id with an empty organization.
            return GetReviewers(
                string.Empty,
                repoName,
                codeReviewId);
        }

        /// <summary>
        /// Returns the reviewers of a review.
        /// </summary>
        [HttpGet("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}/reviewers")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<CodeReviewerModel>))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult GetReviewers(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                // The check is the inverse of the other actions: a valid RepId returns the
                // reviewers at once, and the not-found error below is reached only when the lookup
                // failed.
                if (!repId.Equals(RepId.Invalid))
                    return Ok(mCodeReviewsQuery.GetReviewers(
                    orgName, repId, codeReviewId, userToken, plasticMethodCall));

                return Errors.BuildRepoNotFoundError(repoName);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Adds several reviewers in one request. It exists only on the organization-scoped route,
        /// and its body holds an array of reviewers.
        /// </summary>
        [HttpPost("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}/reviewers")]
        [ProducesResponseType(200, Type = typeof(CodeReviewerModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult AddReviewers(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromBody] AddCodeReviewersModel newReviewers)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The result array has the same length as the request array, so the response keeps
                // the request's order with one entry per requested reviewer. An empty array gives
                // an empty response.
                CodeReviewerModel[] reviewers = new CodeReviewerModel[newReviewers.Reviewers.Length];

                // Reviewers are added one at a time in array order. If one call throws, the catch
                // block returns an error and drops the partial array, but the reviewers added
                // before it stay added.
                for (int i = 0; i < newReviewers.Reviewers.Length; i++)
                {
                    // The literal false is the same fifth argument that the single-reviewer
                    // AddReviewer action passes.
                    CodeReviewerModel reviewer = mCodeReviewsQuery.AddReviewer(orgName, repId, codeReviewId, newReviewers.Reviewers[i],
                        false,
                        userToken, plasticMethodCall);

                    reviewers[i] = reviewer;
                }

                // The response body is the whole array of query results, in input order.
                return Ok(reviewers);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Route without an organization for adding one reviewer. It uses PUT with the reviewer in
        /// the body.
        /// </summary>
        [HttpPut("repos/{repoName}/codereview/{codeReviewId:long}/reviewer")]
        [ProducesResponseType(200, Type = typeof(CodeReviewerModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult AddReviewer(
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromBody] AddCodeReviewerModel newReviewer)
        {
            // Forwards the review id and reviewer model with an empty organization.
            return AddReviewer(
                string.Empty,
                repoName,
                codeReviewId,
                newReviewer);
        }

        /// <summary>
        /// Adds a single reviewer to a review and returns the reviewer model from the query.
        /// </summary>
        [HttpPut("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}/reviewer")]
        [ProducesResponseType(200, Type = typeof(CodeReviewerModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult AddReviewer(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromBody] AddCodeReviewerModel newReviewer)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // Only newReviewer.Reviewer is taken from the body, and it goes through the same
                // AddReviewer query call as each element in AddReviewers.
                CodeReviewerModel reviewer = mCodeReviewsQuery.AddReviewer(orgName, repId, codeReviewId, newReviewer.Reviewer,
                    false,
                    userToken, plasticMethodCall);

                return Ok(reviewer);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// A second organization-scoped delete route, using the plural "reviewers" path segment. It
        /// shares its implementation with RemoveReviewer.
        /// </summary>
        [HttpDelete("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}/reviewers/{reviewerName}")]
        [ProducesResponseType(200, Type = typeof(void))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult DeleteReviewer(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromRoute] string reviewerName,
            [FromQuery] bool isGroup = false)
        {
            // Passes its organization and the isGroup flag straight to the scoped RemoveReviewer,
            // so both scoped delete routes behave the same.
            return RemoveReviewer(
                orgName,
                repoName,
                codeReviewId,
                reviewerName,
                isGroup);
        }

        /// <summary>
        /// Route without an organization for removing a reviewer. The isGroup query flag defaults
        /// to false.
        /// </summary>
        [HttpDelete("repos/{repoName}/codereview/{codeReviewId:long}/reviewer/{reviewerName}")]
        [ProducesResponseType(200, Type = typeof(void))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult RemoveReviewer(
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromRoute] string reviewerName,
            [FromQuery] bool isGroup = false)
        {
            // Forwards the reviewer name and isGroup with an empty organization.
            return RemoveReviewer(
                string.Empty,
                repoName,
                codeReviewId,
                reviewerName,
                isGroup);
        }

        /// <summary>
        /// Removes a user or group reviewer, as selected by isGroup, from a review.
        /// </summary>
        [HttpDelete("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}/reviewer/{reviewerName}")]
        [ProducesResponseType(200, Type = typeof(void))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult RemoveReviewer(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromRoute] string reviewerName,
            [FromQuery] bool isGroup = false)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                // There is no body, so model state here reflects only the binding of route and
                // query values such as the long review id and the isGroup flag.
                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The reviewer name and the isGroup flag go to the query together. As with the
                // other removals, the response is an empty 200 unless the query throws.
                mCodeReviewsQuery.RemoveReviewer(orgName, repId, codeReviewId, reviewerName, isGroup,
                    userToken, plasticMethodCall);

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Organization-scoped route for setting a reviewer's status. It lists a 403 response for
        /// the InvalidOperationException branch of UpdateReviewer.
        /// </summary>
        [HttpPut("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}/reviewers/{reviewerName}/status")]
        [ProducesResponseType(200, Type = typeof(CodeReviewerModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult UpdateReviewerStatus(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromRoute] string reviewerName,
            [FromBody] UpdateCodeReviewerModel updateModel)
        {
            // With five arguments this call resolves to the six-parameter overload with isGroup
            // left at false, so this route always updates a user reviewer, never a group.
            return UpdateReviewer(
                orgName,
                repoName,
                codeReviewId,
                reviewerName,
                updateModel);
        }

        /// <summary>
        /// Route without an organization for updating a reviewer's status, sent as a POST with an
        /// UpdateCodeReviewerModel body.
        /// </summary>
        [HttpPost("repos/{repoName}/codereview/{codeReviewId:long}/reviewer/{reviewerName}")]
        [ProducesResponseType(200, Type = typeof(CodeReviewerModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult UpdateReviewer(
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromRoute] string reviewerName,
            [FromBody] UpdateCodeReviewerModel updateModel)
        {
            // This also resolves to the six-parameter overload with isGroup defaulting to false.
            // Only the scoped POST route can set isGroup from the query string.
            return UpdateReviewer(
                string.Empty,
                repoName,
                codeReviewId,
                reviewerName,
                updateModel);
        }

        /// <summary>
        /// Changes a reviewer's status and returns the updated reviewer model. It is the only
        /// action that maps specific exception types to different status codes.
        /// </summary>
        [HttpPost("organizations/{orgName}/repos/{repoName}/codereview/{codeReviewId:long}/reviewer/{reviewerName}")]
        [ProducesResponseType(200, Type = typeof(CodeReviewerModel))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public IActionResult UpdateReviewer(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] long codeReviewId,
            [FromRoute] string reviewerName,
            [FromBody] UpdateCodeReviewerModel updateModel,
            [FromQuery] bool isGroup = false)
        {
            try
            {
                if (orgName == null)
                    orgName = string.Empty;

                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                PlasticMethodCall plasticMethodCall = PlasticMethodCallHttpContextStorage.
                    GetPlasticMethodCallFromHttpContext(HttpContext);

                SEID userToken = mAuthenticateRequest.Authenticate(
                    HttpContext,
                    orgName,
                    plasticMethodCall);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                RepId repId = mRepositoriesQuery.GetId(
                    orgName, repoName, userToken, plasticMethodCall);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // Only updateModel.Status is taken from the body, and isGroup tells the query
                // whether reviewerName names a group.
                CodeReviewerModel result = mCodeReviewsQuery.UpdateReviewer(orgName, repId, codeReviewId, reviewerName, isGroup,
                    updateModel.Status,
                    userToken, plasticMethodCall);

                // The query result is returned as is, with no null check.
                return Ok(result);
            }
            catch (ArgumentException ex)
            {
                // ArgumentException becomes a 400 with the exception message. It must be caught
                // before the general Exception clause, or that clause would take it.
                return Errors.BuildBadRequestError(ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException becomes a 403 with its message, so a client can tell a
                // refused status change from a malformed request.
                return Errors.BuildForbiddenError(ex.Message);
            }
            catch (Exception ex)
            {
                // Every other exception falls through to the generic error builder, the same as in
                // the other actions.
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Resolves repository names to RepId values for every action. It is assigned once in the
        /// constructor and never replaced.
        /// </summary>
        readonly IRepositoriesQuery mRepositoriesQuery;
        /// <summary>
        /// Carries out every code review, comment and reviewer operation once the caller and
        /// repository have been resolved.
        /// </summary>
        readonly ICodeReviewsQuery mCodeReviewsQuery;
        /// <summary>
        /// Turns the HttpContext, organization and method call into a user token, or null when
        /// authentication fails.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
