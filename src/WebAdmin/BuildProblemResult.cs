/*
 * Produces MVC ObjectResult responses whose body is a ProblemDetails from BuildProblemDetails,
 * with one factory here for each builder there. Every factory goes through
 * BuildFromProblemDetails, which copies the status into the result so the HTTP status line and the
 * body agree.
 */
using System;

using Microsoft.AspNetCore.Mvc;

namespace WebAdmin
{
    internal static class BuildProblemResult
    {
        /// <summary>
        /// Passing an exception here also logs it, because BuildProblemDetails.FromException writes
        /// it to the web logger before classifying it.
        /// </summary>
        internal static ObjectResult FromException(Exception ex)
        {
            return BuildFromProblemDetails(BuildProblemDetails.FromException(ex));
        }

        internal static ObjectResult FromBadRequestMessage(string message)
        {
            return BuildFromProblemDetails(BuildProblemDetails.FromBadRequestMessage(message));
        }

        internal static ObjectResult FromRepNotFound(string repo)
        {
            return BuildFromProblemDetails(BuildProblemDetails.FromRepNotFound(repo));
        }

        internal static ObjectResult FromNotFoundMessage(string message)
        {
            return BuildFromProblemDetails(BuildProblemDetails.FromNotFoundMessage(message));
        }

        internal static ObjectResult FromForbiddenMessage(string message)
        {
            return BuildFromProblemDetails(BuildProblemDetails.FromForbiddenMessage(message));
        }

        internal static ObjectResult FromInternalErrorMessage(string message)
        {
            return BuildFromProblemDetails(BuildProblemDetails.FromInternalErrorMessage(message));
        }

        internal static ObjectResult FromNotSupportedErrorMessage(string message)
        {
            return BuildFromProblemDetails(BuildProblemDetails.FromNotSupportedErrorMessage(message));
        }

        internal static ObjectResult FromRangeNotSatisfiableMessage(string message)
        {
            return BuildFromProblemDetails(BuildProblemDetails.FromRangeNotSatisfiableMessage(message));
        }

        internal static ObjectResult FromUnprocessableContentMessage(string message)
        {
            return BuildFromProblemDetails(BuildProblemDetails.FromUnprocessableContentMessage(message));
        }

        internal static ObjectResult FromFeatureNotAvailableMessage(string message)
        {
            return BuildFromProblemDetails(BuildProblemDetails.FromFeatureNotAvailableMessage(message));
        }

        internal static ObjectResult FromResourceExpiredMessage(string message)
        {
            return BuildFromProblemDetails(BuildProblemDetails.FromResourceExpiredMessage(message));
        }

        /// <summary>
        /// Copies Status into StatusCode so the response code equals the one in the body; for
        /// example, Status 404 yields a 404 response. This is the single place where that pairing
        /// is made for all factories above.
        /// </summary>
        internal static ObjectResult BuildFromProblemDetails(ProblemDetails problemDetails)
        {
            return new ObjectResult(problemDetails)
            {
                StatusCode = problemDetails.Status,
            };
        }
    }
}
