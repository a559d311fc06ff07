/*
 * Writes job records, keyed by organization and job id: creates a job with its operation type,
 * parameters and owner, then marks it started or finished.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public interface IJobStore
    {
        JobInfo CreateJob(
            uint orgId,
            global::System.Guid jobId,
            JobOperationType operationType,
            string parameters,
            SEID owner);

        void UpdateJobStarted(uint orgId, global::System.Guid jobId);

        /// <summary>
        /// A finished job carries its status, one result or error string, and a short status code.
        /// </summary>
        void UpdateJobFinished(
            uint orgId, global::System.Guid jobId,
            JobStatus status, string resultOrError, short resultStatusCode);
    }
}
