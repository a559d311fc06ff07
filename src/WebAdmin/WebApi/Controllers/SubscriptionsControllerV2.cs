using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;
using static WebAdmin.Services;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Organization-wide and per-repository subscription settings, plus the current user's
    /// subscriptions to single objects such as code reviews.
    /// </summary>
    [ApiController]
    [Authorize]
    [Area("WebApi")]
    [Route("api/v2/organizations/{orgName}")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class SubscriptionsControllerV2 : ControllerBase
    {
        readonly ISubscriptionsQuery mSubscriptionsQuery;

        public SubscriptionsControllerV2(ISubscriptionsQuery subscriptionsQuery)
        {
            mSubscriptionsQuery = subscriptionsQuery;
        }

        /// <summary>
        /// Returns subscription configuration of an organization
        /// </summary>
        /// <param name="orgName">The organization name (account name).</param>
        /// <returns>A <see cref="SubscriptionModel"/>.</returns>
        [HttpGet("subscriptions")]
        [ProducesResponseType(200, Type = typeof(SubscriptionModel))]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult GetSubscription([FromRoute] string orgName)
        {
            var methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            // RepId.Invalid is what separates the organization scope from the repository scope,
            // which share the same query methods.
            var subscriptionModel = mSubscriptionsQuery.GetSubscription(orgName, RepId.Invalid, seid, methodCall);
            return Ok(subscriptionModel);
        }

        /// <summary>
        /// Updates the subscription types that are enabled in the organization.
        /// </summary>
        /// <param name="orgName">The organization name (account name).</param>
        /// <param name="model">The model representing the update operation.</param>
        /// <returns>A <see cref="SubscriptionModel"/>.</returns>
        /// <response code="200">Success.</response>
        [HttpPut("subscriptions")]
        [ProducesResponseType(200, Type = typeof(SubscriptionModel))]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult UpdateSubscription([FromRoute] string orgName, [FromBody] UpdateSubscriptionModel model)
        {
            var methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);

            // This is the same call as the repository form, but scoped to the organization through
            // RepId.Invalid.
            var subscriptionModel = mSubscriptionsQuery.UpdateSubscription(orgName, RepId.Invalid, model.Type, seid, methodCall);
            return Ok(subscriptionModel);
        }

        /// <summary>
        /// Returns subscription configuration of a repository
        /// </summary>
        /// <param name="orgName">The organization name (account name).</param>
        /// <param name="repoName">The repository name to filter.</param>
        /// <returns>A <see cref="SubscriptionModel"/>.</returns>
        [HttpGet("repositories/{repoName}/subscriptions")]
        [ProducesResponseType(200, Type = typeof(SubscriptionModel))]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult GetRepositorySubscription([FromRoute] string orgName, [FromRoute] string repoName)
        {
            var methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            // The repository is resolved by name from the request context before any query runs.
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            var subscriptionModel = mSubscriptionsQuery.GetSubscription(orgName, repId, seid, methodCall);
            return Ok(subscriptionModel);
        }

        /// <summary>
        /// Updates the subscription types that are enabled in the repository.
        /// </summary>
        /// <param name="orgName">The organization name (account name).</param>
        /// <param name="repoName">The repository name to filter.</param>
        /// <param name="model">The model representing the update operation.</param>
        /// <returns>A <see cref="SubscriptionModel"/>.</returns>
        /// <response code="200">Success.</response>
        [HttpPut("repositories/{repoName}/subscriptions")]
        [ProducesResponseType(200, Type = typeof(SubscriptionModel))]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult UpdateRepositorySubscription([FromRoute] string orgName, [FromRoute] string repoName, [FromBody] UpdateSubscriptionModel model)
        {
            var methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            var subscriptionModel = mSubscriptionsQuery.UpdateSubscription(orgName, repId, model.Type, seid, methodCall);
            return Ok(subscriptionModel);
        }

        /// <summary>
        /// Returns a collection of object subscriptions for the current user.
        /// </summary>
        /// <param name="orgName">The organization name (account name).</param>
        /// <param name="repoName">The repository name to filter.</param>
        /// <param name="objectType">The object type.</param>
        /// <param name="objectId">The object identifier.</param>
        /// <returns>A collection of <see cref="ObjectSubscriptionModel"/>.</returns>
        [HttpGet("repositories/{repoName}/{objectType}/{objectId:long}/subscriptions")]
        [ProducesResponseType(200, Type = typeof(IEnumerable<ObjectSubscriptionModel>))]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult GetSubscriptions(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] string objectType,
            [FromRoute] long objectId)
        {
            var methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // The object type is mapped before the query is called, so an unknown type throws
            // before anything is read.
            var objectSubscriptions = mSubscriptionsQuery.GetObjectSubscriptions(
                orgName,
                repId,
                GetSubscriptionObjectType(objectType),
                objectId,
                seid,
                methodCall);
            return Ok(objectSubscriptions);
        }

        /// <summary>
        /// Subscribes the current user to a given object.
        /// </summary>
        /// <param name="orgName">The organization name (account name).</param>
        /// <param name="repoName">The repository name to filter.</param>
        /// <param name="objectType">The object type.</param>
        /// <param name="objectId">The object identifier.</param>
        /// <returns>The <see cref="ObjectSubscriptionModel"/> created.</returns>
        [HttpPost("repositories/{repoName}/{objectType}/{objectId:long}/subscriptions")]
        [ProducesResponseType(201, Type = typeof(ObjectSubscriptionModel))]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult Subscribe(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] string objectType,
            [FromRoute] long objectId)
        {
            var methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            var objectSubscriptionModel = mSubscriptionsQuery.CreateObjectSubscription(
                orgName,
                repId,
                GetSubscriptionObjectType(objectType),
                objectId,
                seid,
                methodCall);

            // Location points at the list action with the same route values. It therefore
            // addresses all of the user's subscriptions to that object, not only the new one.
            return CreatedAtAction(nameof(GetSubscriptions), new { orgName, repoName, objectType, objectId }, objectSubscriptionModel);
        }

        /// <summary>
        /// Removes the subscription of the current user to a given object.
        /// </summary>
        /// <param name="orgName">The organization name (account name).</param>
        /// <param name="repoName">The repository name to filter.</param>
        /// <param name="objectType">The object type.</param>
        /// <param name="objectId">The object identifier.</param>
        /// <returns>No content.</returns>
        [HttpDelete("repositories/{repoName}/{objectType}/{objectId:long}/subscriptions")]
        [ProducesResponseType(204, Type = typeof(void))]
        [ProducesErrorResponseType(typeof(ProblemDetails))]
        public IActionResult Unsubscribe(
            [FromRoute] string orgName,
            [FromRoute] string repoName,
            [FromRoute] string objectType,
            [FromRoute] long objectId)
        {
            var methodCall = PlasticMethodCallHttpContextStorage.GetPlasticMethodCallFromHttpContext(HttpContext);
            var seid = PlasticSeidHttpContextStorage.FetchSeid(HttpContext);
            var repId = PlasticRepIdHttpContextStorage.FetchRepId(HttpContext, repoName);

            // The query's outcome is not inspected. Unless it throws, the response is always 204.
            mSubscriptionsQuery.RemoveObjectSubscription(
                orgName,
                repId,
                GetSubscriptionObjectType(objectType),
                objectId,
                seid,
                methodCall);

            return NoContent();
        }

        /// <summary>
        /// The route accepts any text for objectType, so the check lives here. Only the exact,
        /// case-sensitive "code-reviews" maps. Anything else throws ArgumentOutOfRangeException.
        /// </summary>
        static SubscriptionObjectType GetSubscriptionObjectType(string objectType)
        {
            switch (objectType)
            {
                case "code-reviews":
                    return SubscriptionObjectType.Review;
            }

            throw new ArgumentOutOfRangeException(nameof(objectType));
        }
    }
}
