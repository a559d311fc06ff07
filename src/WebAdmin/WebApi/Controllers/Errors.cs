/*
 * Builds the web API's error responses as ObjectResults whose body is an ErrorResponse holding a
 * message and an optional key message, with the HTTP status set explicitly. The Build...Error
 * helpers differ only in the status code and wording they choose, and all of them funnel into
 * BuildResult. BuildExceptionError is where thrown exceptions are mapped to statuses, and it logs
 * each exception before choosing the response.
 */
using System;
using System.Linq;
using System.Net;

using Codice.CM.Common;
using Codice.CM.Server.Devops;
using Codice.LogWrapper;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    internal static class Errors
    {
        internal static IActionResult BuildRepoNotFoundError(string repo)
        {
            return BuildNotFoundResult(string.Format(
                "The repository {0} was not found.", repo));
        }

        internal static IActionResult BuildChangesetNotFoundError(Guid csetGuid)
        {
            return BuildNotFoundResult(string.Format(
                "The changeset {0} was not found.",
                csetGuid));
        }

        internal static IActionResult BuildChangesetNotFoundError(long changeset)
        {
            return BuildNotFoundResult(string.Format(
                "The changeset {0} was not found.",
                changeset));
        }

        internal static IActionResult BuildShelveNotFoundError(int shelve)
        {
            return BuildNotFoundResult(string.Format(
                "The shelve {0} was not found.",
                shelve));
        }

        internal static IActionResult BuildBranchNotFoundError(string branch)
        {
            return BuildNotFoundResult(string.Format(
                "The branch {0} was not found.", branch));
        }

        /// <summary>
        /// The long overloads print numeric ids, while the string overloads echo the name as given.
        /// string.Format renders a null name as an empty gap in the message.
        /// </summary>
        internal static IActionResult BuildBranchNotFoundError(long branchId)
        {
            return BuildNotFoundResult(string.Format(
                "The branch with ID {0} was not found.", branchId));
        }

        internal static IActionResult BuildLabelNotFoundError(string label)
        {
            return BuildNotFoundResult(string.Format(
                "The label {0} was not found.", label));
        }

        internal static IActionResult BuildLabelNotFoundError(long labelId)
        {
            return BuildNotFoundResult(string.Format(
                "The label {0} was not found.", labelId));
        }

        internal static IActionResult BuildRevisionNotFoundError(int revision)
        {
            return BuildNotFoundResult(string.Format(
                "The revision {0} was not found.", revision));
        }

        internal static IActionResult BuildReviewNotFoundError(long review)
        {
            return BuildNotFoundResult(string.Format(
                "The code review {0} was not found.", review));
        }

        internal static IActionResult BuildPayloadTooLargeError(string message)
        {
            return BuildPayloadTooLargeResult(message);
        }

        internal static IActionResult BuildInvalidCredentials()
        {
            return BuildResult(HttpStatusCode.Unauthorized,
                "Invalid credentials: username or password are not valid.");
        }

        internal static IActionResult BuildInvalidApiTokenError()
        {
            return BuildResult(
                HttpStatusCode.Unauthorized,
                "An invalid user api token was provided.");
        }

        /// <summary>
        /// Only one level of AggregateException is unwrapped, and only when it has an inner
        /// exception. An AggregateException with no inner exception falls through to the 500 arm,
        /// unless its message is TooManyDifferences.
        /// </summary>
        internal static IActionResult BuildExceptionError(Exception ex)
        {
            Exception exception = ex;

            if (exception is AggregateException && exception.InnerException != null)
                exception = exception.InnerException;

            // Logging happens before classification, so every exception passed here is logged,
            // whatever status it ends up with.
            LogException(exception);

            // An exception of any type whose message is exactly TooManyDifferences becomes a 400
            // that also carries that text as its key message. This check runs before any of the
            // type checks below.
            if (exception.Message == "TooManyDifferences")
                return BuildResult(HttpStatusCode.BadRequest, exception.Message,
                    "TooManyDifferences");

            // Arms are tried top to bottom, and the first match wins. Plug-not-found errors give
            // 404, and security and authentication errors give 401. Other CmException types give
            // 400 with their KeyMessage, and argument and bad-request errors give 400. Anything
            // else gives 500, with the exception message in the body.
            return exception switch
            {
                PlugNotFoundException _ =>
                    BuildNotFoundResult(exception.Message),
                CmSecurityException _ =>
                    BuildResult(HttpStatusCode.Unauthorized, exception.Message),
                CmAuthenticationException _ =>
                    BuildResult(HttpStatusCode.Unauthorized, exception.Message),
                CmException cmException =>
                    BuildResult(
                        HttpStatusCode.BadRequest,
                        cmException.Message,
                        cmException.KeyMessage),
                ArgumentException _ or BadHttpRequestException _ =>
                    BuildResult(HttpStatusCode.BadRequest, exception.Message),
                _ =>
                    BuildResult(
                        HttpStatusCode.InternalServerError,
                        exception.Message),
            };
        }

        /// <summary>
        /// The message is written at error level and the stack trace only at debug level, so stack
        /// traces appear only when debug output is enabled for this logger.
        /// </summary>
        internal static void LogException(Exception ex)
        {
            mLog.ErrorFormat("Error: {0}", ex.Message);
            mLog.DebugFormat("StackTrace:{0}{1}",
                Environment.NewLine, ex.StackTrace);
        }

        /// <summary>
        /// message is a composite format string filled in from args, so a literal brace must be
        /// doubled, because string.Format throws on an unmatched one. The same rule holds for the
        /// three helpers below.
        /// </summary>
        internal static IActionResult BuildBadRequestError(string message, params object[] args)
        {
            return BuildResult(HttpStatusCode.BadRequest, string.Format(message, args));
        }

        internal static IActionResult BuildUnauthorizedError(string message, params object[] args)
        {
            return BuildResult(HttpStatusCode.Unauthorized, string.Format(message, args));
        }

        internal static IActionResult BuildForbiddenError(string message, params object[] args)
        {
            return BuildResult(HttpStatusCode.Forbidden, string.Format(message, args));
        }

        internal static IActionResult BuildMethodNotAllowedError(string message, params object[] args)
        {
            return BuildResult(HttpStatusCode.MethodNotAllowed, string.Format(message, args));
        }

        /// <summary>
        /// Collects the errors from every model-state entry and joins their texts with single
        /// spaces. For example, the errors Name is required. and Age is invalid. give Name is
        /// required. Age is invalid., and a model with no errors yields an empty string.
        /// </summary>
        internal static string GetErrorMessageFromModel(ModelStateDictionary model)
        {
            return string.Join(" ",
                model.Values.SelectMany(modelState => modelState.Errors)
                .Select(e => e.ErrorMessage));
        }

        internal static IActionResult BuildInvalidModelStateError(ModelStateDictionary model)
        {
            string errorMessage = GetErrorMessageFromModel(model);
            return BuildResult(HttpStatusCode.BadRequest, errorMessage);
        }

        internal static ObjectResult BuildNotFoundResult(string message)
        {
            return BuildResult(HttpStatusCode.NotFound, message);
        }

        static ObjectResult BuildPayloadTooLargeResult(string message)
        {
            return BuildResult(HttpStatusCode.RequestEntityTooLarge, message);
        }

        /// <summary>
        /// The status enum is cast to its numeric code, so HttpStatusCode.NotFound becomes 404.
        /// keyMessage defaults to null for responses that carry only a message.
        /// </summary>
        internal static ObjectResult BuildResult(
            HttpStatusCode httpCode,
            string message,
            string keyMessage = null)
        {
            return new ObjectResult(new ErrorResponse(message, keyMessage))
            {
                StatusCode = (int)httpCode,
            };
        }

        /// <summary>
        /// A single logger named webui is shared by every call through this static class.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("webui");
    }
}
