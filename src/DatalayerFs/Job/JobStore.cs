/*
 * Persists job lifecycle changes to per-organization job files. CreateJob writes a queued row,
 * UpdateJobStarted stamps the start time, and UpdateJobFinished records the final status and
 * result. Optional text, meaning parameters or a result or error, goes to a separate job strings
 * file through NameWriter. The row keeps only that text's offset, and -1 means there is none.
 * Every timestamp is a UTC tick count taken when the call runs.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Job
{
    internal class JobStore : IJobStore
    {
        internal JobStore(
            StorageFiles storageFiles,
            SeidStore seidStore,
            TimeSpan minJobsTimeToLive)
        {
            mStorageFiles = storageFiles;
            mSeidStore = seidStore;
            mMinJobsTimeToLive = minJobsTimeToLive;
        }

        JobInfo IJobStore.CreateJob(
            uint orgId,
            Guid jobId,
            JobOperationType operationType,
            string parameters,
            SEID owner)
        {
            // The owner SEID becomes an integer id, created and forced active if needed, because
            // the row stores ids rather than SEIDs.
            int ownerId = mSeidStore.GetOrCreateRepositoriesSeid(
                orgId, owner, UserCreationControl.Active.Force);

            // Null and empty parameters both leave the offset at -1, so they add nothing to the
            // strings file.
            long parametersOffset = -1;
            if (!string.IsNullOrEmpty(parameters))
            {
                parametersOffset = NameWriter.Write(
                    parameters, mStorageFiles.GetJobStringsFile(orgId));
            }

            DateTime now = DateTime.UtcNow;

            // The row is written together with the minimum job time to live given at construction.
            JobWriter.Write(
                new JobRow(
                    jobId,
                    0,
                    (short)operationType,
                    ownerId,
                    now.Ticks)
                { ParametersOffset = parametersOffset },
                mMinJobsTimeToLive,
                mStorageFiles.GetJobsFile(orgId));

            // The result is built from the inputs and the same now value stored in the row, not
            // read back from the file.
            return new JobInfo()
            {
                Id = jobId,
                Status = JobStatus.Queued,
                OperationType = operationType,
                Owner = owner,
                CreatedAtUtc = now,
                Parameters = parameters
            };
        }

        void IJobStore.UpdateJobStarted(
            uint orgId,
            Guid jobId)
        {
            JobWriter.UpdateJobStarted(
                jobId,
                DateTime.UtcNow.Ticks,
                mStorageFiles.GetJobsFile(orgId));

            return;
        }

        void IJobStore.UpdateJobFinished(
            uint orgId,
            Guid jobId,
            JobStatus status,
            string resultOrError,
            short resultStatusCode)
        {
            // A null or empty resultOrError keeps -1, which means no text was stored.
            long resultOrErrorOffset = -1;

            if (!string.IsNullOrEmpty(resultOrError))
            {
                resultOrErrorOffset = NameWriter.Write(
                    resultOrError, mStorageFiles.GetJobStringsFile(orgId));
            }

            JobWriter.UpdateJobFinished(
                jobId,
                status,
                DateTime.UtcNow.Ticks,
                resultOrErrorOffset,
                resultStatusCode,
                mStorageFiles.GetJobsFile(orgId));

            return;
        }

        readonly StorageFiles mStorageFiles;
        readonly SeidStore mSeidStore;
        readonly TimeSpan mMinJobsTimeToLive;
    }
}
