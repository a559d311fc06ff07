using System;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    /// <summary>
    /// Represents an asynchronous operation (job) that has been submitted to the queue.
    /// </summary>
    public class JobInfo
    {
        /// <summary>
        /// Unique identifier for this job instance.
        /// </summary>
        public Guid Id;

        /// <summary>
        /// Current status of this job.
        /// </summary>
        public JobStatus Status;

        /// <summary>
        /// The type of operation this job represents.
        /// </summary>
        public JobOperationType OperationType;

        /// <summary>
        /// The SEID of the user who submitted this job.
        /// </summary>
        public SEID Owner;

        /// <summary>
        /// Timestamp (UTC) when this job was created/submitted.
        /// </summary>
        public DateTime CreatedAtUtc;

        /// <summary>
        /// Timestamp (UTC) when this job started executing, or null if not yet started.
        /// </summary>
        public DateTime? StartedAtUtc;

        /// <summary>
        /// Timestamp (UTC) when this job completed (successfully or with error), or null if not yet completed.
        /// </summary>
        public DateTime? CompletedAtUtc;

        /// <summary>
        /// CM operation result code. Zero indicates success.
        /// </summary>
        public short ResultStatusCode;

        /// <summary>
        /// Pipe-separated representation of the parameters for this job.
        /// </summary>
        public string Parameters;

        /// <summary>
        /// Result text of the operation, or error message text for failures.
        /// </summary>
        public string ResultOrError;
    }
}
