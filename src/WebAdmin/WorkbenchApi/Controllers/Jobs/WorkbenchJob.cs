using System;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Jobs;

using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebAdmin.WorkbenchApi.Controllers.Jobs
{
    /// <summary>
    /// What the workbench job executors share: reading their JSON parameters, storing results as
    /// JSON, and turning exceptions into failed results with the status code the API would give.
    /// </summary>
    internal static class WorkbenchJob
    {
        /// <summary>
        /// A cancellation is rethrown, so the queue keeps the request and runs it after a restart.
        /// </summary>
        internal static JobResult Run(Func<JobResult> execute, CancellationToken ct)
        {
            try
            {
                return execute();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                ProblemDetails problem = BuildProblemDetails.FromException(ex);

                return JobResult.BuildFailed(
                    (short)(problem.Status ?? StatusCodes.INTERNAL_ERROR), problem.Detail);
            }
        }

        internal static JobResult Succeeded(short statusCode, object result)
        {
            return JobResult.BuildSucceeded(
                statusCode,
                result == null ? null : JsonConvert.SerializeObject(result));
        }

        internal static RepId GetWorkbenchRepId(JObject parameters)
        {
            string repIdString = parameters.GetNullableString(WORKBENCH_REP_ID);

            if (repIdString == null
                || !DatalayerFs.RepIdParser.TryParse(repIdString, out RepId repId))
            {
                throw new ArgumentException(string.Format(
                    "The job parameters hold no valid '{0}'", WORKBENCH_REP_ID));
            }

            return repId;
        }

        internal static Guid? GetGuid(JObject parameters, string key)
        {
            string value = parameters.GetNullableString(key);

            return value == null ? null : Guid.Parse(value);
        }

        /// <summary>
        /// The token of the request wins, then the one stored with the connection; a connection
        /// linked to a VCS access takes the access token instead (see GetGitToken).
        /// </summary>
        internal static bool TryGetGitToken(
            uint orgId,
            Guid? projectGuid,
            GitConnectionInfo gitConnection,
            string requestToken,
            out string gitToken,
            out string errorMessage)
        {
            return GetGitToken.TryGet(
                orgId,
                projectGuid,
                gitConnection,
                string.IsNullOrEmpty(requestToken) ? gitConnection.Token : requestToken,
                out gitToken,
                out errorMessage);
        }

        internal static IServerCloudWorkspaceHandler GetCloudWorkspaceHandler()
        {
            return (IServerCloudWorkspaceHandler)ServiceGarage.Get().FindExternalService(
                "CloudWorkspaceHandler");
        }

        /// <summary>
        /// The top-level key that WorkbenchJobKey reads to serialize the jobs of one workbench.
        /// </summary>
        internal const string WORKBENCH_REP_ID = "workbenchRepId";

        internal static class StatusCodes
        {
            internal const short OK = 200;
            internal const short CREATED = 201;
            internal const short NO_CONTENT = 204;
            internal const short UNPROCESSABLE = 422;
            internal const short INTERNAL_ERROR = 500;
        }
    }
}
