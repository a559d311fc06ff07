/*
 * Identifies a queued job by organization id and job id; Empty marks a failed file name parse.
 */
using System;

namespace Codice.CM.Server.Jobs
{
    internal struct JobRequest
    {
        internal readonly uint OrganizationId;
        internal readonly Guid JobId;

        internal static readonly JobRequest Empty = new JobRequest(uint.MaxValue, Guid.Empty);

        internal JobRequest(uint orgId, Guid jobId)
        {
            OrganizationId = orgId;
            JobId = jobId;
        }
    }
}
