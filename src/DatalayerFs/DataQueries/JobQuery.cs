/*
 * Turns one job row from the organization's jobs file into a JobInfo, reading its two strings by
 * offset from a separate strings file.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.DataQueries
{
    /// <summary>
    /// Reads a job of an organization, with its parameters and result from the job strings file.
    /// </summary>
    internal static class JobQuery
    {
        /// <summary>
        /// Null when the organization has no such job.
        /// </summary>
        internal static JobInfo GetJobInfo(
            uint orgId, Guid jobId, StorageFiles storageFiles, SeidCache seidCache)
        {
            // Only rows that JobWriter.IsLive accepts can match; when none does, JobRow.Empty
            // comes back and the method returns null.
            JobRow row = RowFile<JobRow>.ReadFirst(
                new FindByJobId(jobId), storageFiles.GetJobsFile(orgId), JobWriter.IsLive, JobRow.Empty);

            if (JobRow.IsEmpty(ref row))
                return null;

            JobInfo result = new JobInfo();
            result.Id = jobId;
            result.Status = (JobStatus)row.Status;
            result.OperationType = (JobOperationType)row.OperationType;
            // The owner is resolved with the organization id only, not with a repository id.
            result.Owner = seidCache.GetRepositoriesSeid(orgId, row.OwnerId);
            result.CreatedAtUtc = new DateTime(row.CreatedTimestamp, DateTimeKind.Utc);
            result.StartedAtUtc = ToDate(row.StartedTimestamp);
            result.CompletedAtUtc = ToDate(row.CompletedTimestamp);
            result.ResultStatusCode = row.ResultStatusCode;
            result.Parameters = ReadString(row.ParametersOffset, orgId, storageFiles);
            result.ResultOrError = ReadString(row.ResultOrErrorOffset, orgId, storageFiles);
            return result;
        }

        static DateTime? ToDate(long ticks)
        {
            // Zero ticks mark a step not reached yet, so a job that hasn't started has a null
            // StartedAtUtc.
            if (ticks == 0)
                return null;

            return new DateTime(ticks, DateTimeKind.Utc);
        }

        static string ReadString(long offset, uint orgId, StorageFiles storageFiles)
        {
            // An offset of -1 means the job has no such string; any other offset is read from the
            // job strings file.
            if (offset == -1)
                return null;

            return NameReader.ReadName(offset, storageFiles.GetJobStringsFile(orgId));
        }
    }
}
