/*
 * Turns error conditions into ASP.NET Core ProblemDetails objects that carry an HTTP status, a
 * title, detail text and sometimes a Type key. Each message-based factory hard-wires one status
 * code and wraps a caller-supplied message. FromException classifies any exception: it unwraps one
 * AggregateException layer, logs the result, and then tests it against a fixed sequence of types.
 * For a CmException it switches on KeyMessage, and anything that matches no case gets 500.
 * BuildProblemResult wraps these objects into HTTP responses.
 */
using System;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.LogWrapper;
using WebAdmin.Controllers;

namespace WebAdmin
{
    internal static class BuildProblemDetails
    {
        /// <summary>
        /// Gives 400 with the standard reason phrase as title and the caller's text as detail; no
        /// Type is set.
        /// </summary>
        internal static ProblemDetails FromBadRequestMessage(string message)
        {
            return new ProblemDetails
            {
                Status = 400,
                Detail = message,
                Title = "Bad Request"
            };
        }

        /// <summary>
        /// The detail text is the Message of a CmException built from the REP_NOT_FOUND key and the
        /// repository name, so it reads the same as the text FromException produces for that key.
        /// Type carries the key so clients can recognise this case without parsing the detail.
        /// </summary>
        internal static ProblemDetails FromRepNotFound(string repo)
        {
            return new ProblemDetails
            {
                Status = 404,
                Detail = new CmException(
                    "REP_NOT_FOUND",
                    new object[] { repo }).Message,
                Title = "Not Found",
                Type = "REP_NOT_FOUND"
            };
        }

        internal static ProblemDetails FromNotFoundMessage(string message)
        {
            return new ProblemDetails
            {
                Status = 404,
                Detail = message,
                Title = "Not Found"
            };
        }

        /// <summary>
        /// Uses the caller's message as both the title and the detail.
        /// </summary>
        internal static ProblemDetails FromForbiddenMessage(string message)
        {
            return new ProblemDetails
            {
                Status = 403,
                Detail = message,
                Title = message
            };
        }

        internal static ProblemDetails FromInternalErrorMessage(string message)
        {
            return new ProblemDetails
            {
                Status = 500,
                Detail = message,
                Title = "Internal Server Error"
            };
        }

        /// <summary>
        /// Shares status 422 with FromUnprocessableContentMessage; only the title tells the two
        /// apart.
        /// </summary>
        internal static ProblemDetails FromNotSupportedErrorMessage(string message)
        {
            return new ProblemDetails
            {
                Status = 422,
                Detail = message,
                Title = "NotSupported"
            };
        }

        internal static ProblemDetails FromRangeNotSatisfiableMessage(string message)
        {
            return new ProblemDetails
            {
                Status = 416,
                Detail = message,
                Title = "Requested Range Not Satisfiable"
            };
        }

        internal static ProblemDetails FromUnprocessableContentMessage(string message)
        {
            return new ProblemDetails
            {
                Status = 422,
                Detail = message,
                Title = "Unprocessable Content"
            };
        }

        internal static ProblemDetails FromFeatureNotAvailableMessage(string message)
        {
            return new ProblemDetails
            {
                Status = 501,
                Detail = message,
                Title = "Feature Not Available"
            };
        }

        internal static ProblemDetails FromResourceExpiredMessage(string message)
        {
            return new ProblemDetails
            {
                Status = 410,
                Detail = message,
                Title = "Resource Expired"
            };
        }

        /// <summary>
        /// Every exception is logged at error level before mapping, including those that end as 4xx
        /// responses. An AggregateException wrapping a CmException with key ITEM_NOT_FOUND becomes
        /// 404 with Type ITEM_NOT_FOUND. One whose inner exception is itself an AggregateException
        /// matches no case and ends as 500, because only one layer is removed.
        /// </summary>
        internal static ProblemDetails FromException(Exception ex)
        {
            // An AggregateException with no inner exception is kept as is and is classified like
            // any other unmatched type.
            if (ex is AggregateException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            mLog.ErrorFormat("Error: {0}{1}{2}",
                ex.Message,
                Environment.NewLine,
                ex.StackTrace);

            // Authentication and security exceptions are tested before the general CmException
            // branch. They get 401 and 403 with their own KeyMessage as Type, even when their type
            // would also match that branch.
            if (ex is CmAuthenticationException authEx)
            {
                return new ProblemDetails
                {
                    Status = 401,
                    Detail = ex.Message,
                    Title = "Unauthorized",
                    Type = authEx.KeyMessage
                };
            }

            if (ex is CmSecurityException securityEx)
            {
                return new ProblemDetails
                {
                    Status = 403,
                    Detail = ex.Message,
                    Title = "Forbidden",
                    Type = securityEx.KeyMessage
                };
            }

            if (ex is CmException cmEx)
            {
                // Known keys map to specific statuses: lookup failures to 404, unexpected or
                // retrieval failures to 500, conflicts and duplicates to 409, and an existing
                // repository lock to 423. Any other key becomes 400 and still carries the key in
                // Type.
                switch (cmEx.KeyMessage)
                {
                    case "REP_NOT_FOUND":
                    case "ITEM_NOT_FOUND":
                    case "VCS_CONNECTION_NOT_FOUND":
                        return new ProblemDetails
                        {
                            Status = 404,
                            Detail = ex.Message,
                            Title = "Not Found",
                            Type = cmEx.KeyMessage
                        };

                    case "UNEXPECTED_ERROR":
                    case "VCS_CONNECTION_CANNOT_BE_RETRIEVED":
                        var unexpectedErr = cmEx;
                        return new ProblemDetails
                        {
                            Status = 500,
                            Detail = ex.Message,
                            Title = "Internal Server Error",
                            Type = unexpectedErr.KeyMessage
                        };

                    case "WORKBENCH_UPDATE_FOUND_CONFLICTS":
                    case "WORKBENCH_UPDATE_CANNOT_SOLVE_CONFLICTS":
                        var updateFoundErr = cmEx;
                        return new ProblemDetails
                        {
                            Status = 409,
                            Detail = ex.Message,
                            Title = "Workbench update found conflicts",
                            Type = updateFoundErr.KeyMessage
                        };

                    case "REP_ALREADY_EXISTS":
                        var existsEx = cmEx;
                        return new ProblemDetails
                        {
                            Status = 409,
                            Detail = ex.Message,
                            Title = "Repository already exists",
                            Type = existsEx.KeyMessage
                        };

                    case "WORKSPACE_NAME_ALREADY_IN_USE":
                        var exists = cmEx;
                        return new ProblemDetails
                        {
                            Status = 409,
                            Detail = ex.Message,
                            Title = "Workspace name already in use",
                            Type = exists.KeyMessage
                        };

                    case "WORKSPACE_REP_ALREADY_SHARED":
                        var shared = cmEx;
                        return new ProblemDetails
                        {
                            Status = 409,
                            Detail = ex.Message,
                            Title = "Workspace already shared",
                            Type = shared.KeyMessage
                        };

                    case "WORKSPACE_SHARE_NOT_FOUND":
                        var notShared = cmEx;
                        return new ProblemDetails
                        {
                            Status = 404,
                            Detail = ex.Message,
                            Title = "Workspace not shared",
                            Type = notShared.KeyMessage
                        };

                    case "WORKSPACE_REP_ALREADY_LOCKED":
                        var locked = cmEx;
                        return new ProblemDetails
                        {
                            Status = 423,
                            Detail = ex.Message,
                            Title = "Workspace locked",
                            Type = locked.KeyMessage
                        };

                    default:
                        return new ProblemDetails
                        {
                            Status = 400,
                            Detail = ex.Message,
                            Title = "Bad Request",
                            Type = cmEx.KeyMessage
                        };
                }
            }
            else if (ex is Codice.CM.Client.Differences.TooManyDifferencesException)
            {
                return new ProblemDetails
                {
                    Status = 400,
                    Detail = ex.Message,
                    Title = "Too many differences",
                    Type = "TooManyDifferences"
                };
            }
            else if (ex is Codice.CM.Server.Devops.PlugNotFoundException)
            {
                return new ProblemDetails
                {
                    Status = 404,
                    Detail = ex.Message,
                    Title = "Plug not found",
                    Type = "PlugNotFound"
                };
            }
            else if (ex is MissingDataException)
            {
                return new ProblemDetails
                {
                    Status = 404,
                    Detail = ex.Message,
                    Title = "Missing data",
                    Type = "MissingData"
                };
            }
            else if (ex is ArgumentException
                     || ex is BadHttpRequestException)
            {
                // ArgumentException also covers its subclasses, such as ArgumentNullException, so
                // any of them becomes a 400 with the exception message as detail.
                return FromBadRequestMessage(ex.Message);
            }
            else if (ex is System.Security.Cryptography.CryptographicException)
            {
                // Cryptographic failures become 422 with the same title as
                // FromUnprocessableContentMessage, but with no Type.
                return new ProblemDetails
                {
                    Status = 422,
                    Detail = ex.Message,
                    Title = "Unprocessable Content"
                };
            }
            else if (ex is System.NotSupportedException)
            {
                // Routed through the 422 'NotSupported' factory, so no Type is set.
                return FromNotSupportedErrorMessage(ex.Message);
            }
            else
            {
                // Anything unmatched becomes 500 with the exception message as detail.
                return FromInternalErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Logger named "web"; FromException writes each exception it receives here, with message
        /// and stack trace.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("web");
    }
}
