/*
 * Holds one job's record as public fields: id, status, operation type, owner, UTC creation time,
 * nullable start and finish times, and result.
 */
using System;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public class JobInfo
    {
        public Guid Id;
        public JobStatus Status;
        public JobOperationType OperationType;

        public SEID Owner;
        public DateTime CreatedAtUtc;
        public DateTime? StartedAtUtc;
        public DateTime? CompletedAtUtc;

        public short ResultStatusCode;
        public string Parameters;
        public string ResultOrError;
    }
}
