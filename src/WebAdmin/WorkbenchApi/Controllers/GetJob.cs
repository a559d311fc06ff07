/*
 * Reads a queued job and shapes it for the API. TryGet resolves the organization id, fetches the
 * JobInfo by id inside AuthenticatedCall.RunForOrganization and converts it with ToJobModel, which
 * EnqueueJob also uses. BuildJobStatusUrl rebuilds the polling link from the current request's
 * scheme, host and path.
 */
using System;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using PlasticPipe.Server;

using WebAdmin.WorkbenchApi.Controllers.Models.Responses;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class GetJob
    {
        internal static bool TryGet(
            string organization,
            Guid jobId,
            SEID user,
            PlasticMethodCall methodCall,
            IUrlHelper uriHelper,
            out JobModel job)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            JobInfo jobInfo = AuthenticatedCall.RunForOrganization<JobInfo>(
                organization, user, methodCall,
                () => JobQueryFactory.Get().GetJobInfo(orgId, jobId),
                /* isWrite */ false);

            // A null JobInfo gives false and a null out model.
            if (jobInfo == null)
            {
                job = null;
                return false;
            }

            job = ToJobModel(jobInfo, uriHelper);
            return true;
        }

        internal static JobModel ToJobModel(JobInfo info, IUrlHelper urlHelper)
        {
            object result = null;
            string error = null;

            // ResultOrError is one text field read by status. On Completed it is parsed as JSON
            // into an untyped object, and on Failed it is passed through as the error. For any
            // other status, both stay null even if text is stored.
            if (info.ResultOrError != null)
            {
                if (info.Status == JobStatus.Completed)
                {
                    result = JsonConvert.DeserializeObject(info.ResultOrError);
                }
                else if (info.Status == JobStatus.Failed)
                {
                    error = info.ResultOrError;
                }
            }

            // A ResultStatusCode of 0 is reported as null.
            return new JobModel
            {
                JobId = info.Id,
                Status = info.Status,
                OperationType = info.OperationType.ToString(),
                CreatedAtUtc = info.CreatedAtUtc,
                StartedAtUtc = info.StartedAtUtc,
                CompletedAtUtc = info.CompletedAtUtc,
                ResultStatusCode = info.ResultStatusCode == 0
                    ? null
                    : (int)info.ResultStatusCode,
                Result = result,
                Error = error,
                StatusUrl = BuildJobStatusUrl(urlHelper, info.Id)
            };
        }

        static string BuildJobStatusUrl(IUrlHelper urlHelper, Guid jobId)
        {
            HttpRequest request = urlHelper.ActionContext.HttpContext.Request;

            ReadOnlySpan<char> pathSpan = request.Path.Value.AsSpan();
            // Keeps the request path up to and including the first '/workbenches', compared
            // case-insensitively; for example, '/api/orgs/o1/Workbenches/w1/jobs' becomes
            // '/api/orgs/o1/Workbenches', and the URL ends in '/jobs/' plus the job id.
            int workbenchSegmentEnd = pathSpan.IndexOf(
                "/workbenches".AsSpan(), StringComparison.OrdinalIgnoreCase)
                + "/workbenches".Length;
            ReadOnlySpan<char> workbenchSegment = pathSpan.Slice(0, workbenchSegmentEnd);

            return $"{request.Scheme}://{request.Host}{workbenchSegment}/jobs/{jobId}";
        }
    }
}
