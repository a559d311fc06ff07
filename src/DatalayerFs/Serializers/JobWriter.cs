/*
 * Adds jobs to a memory-mapped jobs file and edits them there. Write first deletes old finished
 * jobs and then appends, so the file is pruned each time a job is added. The update methods find
 * live rows by decoded job id and change their fields in place.
 */
using System;

using Codice.CM.Server;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes and edits JobRow rows in an organization's jobs file. A deleted row keeps its place
    /// with an OwnerId of -1.
    /// </summary>
    internal static class JobWriter
    {
        /// <summary>
        /// Appends the job. Finished jobs that finished longer than minTimeToLive ago are
        /// deleted first.
        /// </summary>
        internal static void Write(JobRow row, TimeSpan minTimeToLive, IMemoryMappedStorageFile file)
        {
            // Cutoff in ticks. With a minTimeToLive of one hour and the current time T, jobs that
            // finished before T − 36,000,000,000 ticks are deleted.
            long oldestKept = DateTime.UtcNow.Ticks - minTimeToLive.Ticks;

            RowFile<JobRow>.Update(
                new PredicateCondition<JobRow>((ref JobRow r) =>
                    r.CompletedTimestamp != 0 && r.CompletedTimestamp < oldestKept),
                file,
                IsLive,
                (ref JobRow r) => r.OwnerId = -1);

            // The new job is appended after the pruning, so it is never checked by that pass.
            RowFile<JobRow>.Append(ref row, file);
        }

        internal static void UpdateJobStarted(Guid jobId, long timestamp, IMemoryMappedStorageFile file)
        {
            // Only live rows with this id change; if no row matches, nothing is written.
            UpdateJob(jobId, file, (ref JobRow r) => r.StartedTimestamp = timestamp);
        }

        internal static void UpdateJobFinished(
            Guid jobId,
            JobStatus status,
            long timestamp,
            long resultOrErrorOffset,
            short resultStatusCode,
            IMemoryMappedStorageFile file)
        {
            UpdateJob(jobId, file, (ref JobRow r) =>
            {
                r.Status = (byte)status;
                r.CompletedTimestamp = timestamp;
                r.ResultOrErrorOffset = resultOrErrorOffset;
                r.ResultStatusCode = resultStatusCode;
            });
        }

        internal static bool IsLive(ref JobRow row)
        {
            return !JobRow.IsEmpty(ref row);
        }

        static void UpdateJob(Guid jobId, IMemoryMappedStorageFile file, RowUpdater<JobRow> update)
        {
            RowFile<JobRow>.Update(
                new PredicateCondition<JobRow>((ref JobRow r) => JobRow.GetId(ref r) == jobId),
                file,
                IsLive,
                update);
        }
    }
}
