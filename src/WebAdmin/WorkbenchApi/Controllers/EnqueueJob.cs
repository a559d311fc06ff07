/*
 * Queues a background job of the given operation type with its raw parameters string and returns
 * it in API shape. The enqueue runs inside AuthenticatedCall.RunForOrganization, and the resulting
 * JobInfo goes through GetJob.ToJobModel, so the reply matches what the job lookup returns, status
 * URL included.
 */
using Codice.CM.Common;
using Codice.CM.Server;
using PlasticPipe.Server;
using Microsoft.AspNetCore.Mvc;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class EnqueueJob
    {
        internal static JobModel Enqueue(
            string organization,
            JobOperationType operationType,
            string parameters,
            SEID user,
            PlasticMethodCall methodCall,
            IUrlHelper uriHelper)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            JobInfo jobInfo = AuthenticatedCall.RunForOrganization<JobInfo>(
                organization, user, methodCall,
                () => Codice.CM.Server.Jobs.JobService.EnqueueJob(orgId, operationType, parameters, user),
                /* isWrite */ false);

            return GetJob.ToJobModel(jobInfo, uriHelper);
        }
    }
}
