/*
 * Exposes a POST endpoint that checks the caller's API token and then forwards a message and its
 * recipients to the notifier named in the route. The request's method-call record is taken from
 * the HTTP context and relabelled before authentication uses it. Any exception, from
 * authentication or from the notifier, becomes an error response instead of escaping the action.
 */
using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Server;

using PlasticPipe.Server;
using PlasticPipe.PlasticProtocol.Messages;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Manages sending notifications.
    /// </summary>
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public class NotifyController : ControllerBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotifyController"/> class.
        /// </summary>
        /// <param name="authenticateRequest">Authenticate request service for authenticating API requests.</param>
        public NotifyController(
            IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Notifies messages to defined recipients.
        /// </summary>
        /// <param name="notifierName">Notifier Name.</param>
        /// <param name="request">Notify message request.</param>
        /// <returns>Returns an empty <seealso cref="IActionResult"/>.</returns>
        [HttpPost("notify/{notifierName}")]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<IActionResult> NotifyMessage(
            [FromRoute] string notifierName, [FromBody] NotifyMessageRequest request)
        {
            try
            {
                // The lookup may fail; methodCall then holds whatever the try-method assigned, and
                // it is still passed to Authenticate below.
                if (PlasticMethodCallHttpContextStorage.TryGetPlasticMethodCallFromHttContext(
                        HttpContext, out PlasticMethodCall methodCall))
                {
                    // Relabels the recorded call with the internal read-only method before
                    // authenticating, so later use of methodCall sees that method.
                    methodCall.UpdateMethod(PlasticMethods.InternalReadOnly);
                }

                // A null result means authentication failed. On success the returned value is only
                // checked and not used further, since the notifier call below takes no session.
                if (mAuthenticateRequest.Authenticate(HttpContext, string.Empty, methodCall) == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                // Awaited so that a failure inside the notifier is raised here and reaches the
                // catch below, rather than being lost after the response is sent.
                await ServiceGarage.Get().GetNotifierPlugService(0).NotifyMessage(
                    notifierName, request.Message, request.Recipients);

                return Ok();
            }
            catch (Exception ex)
            {
                // All failures are converted to the response by Errors.BuildExceptionError; none
                // propagate to the framework.
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Set once by the constructor and used on every request to validate the API token.
        /// </summary>
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}
