/*
 * Looks up one job's info by organization and job id, and gives the job queue path.
 */
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public interface IJobQuery
    {
        JobInfo GetJobInfo(uint orgId, global::System.Guid jobId);
        string GetJobQueuePath();
    }
}
