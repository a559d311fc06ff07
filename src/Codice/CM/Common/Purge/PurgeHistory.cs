/*
 * Plain data holders for purge history. Each entry records a repository's purge status, owner, UTC
 * calculation, start and end times, plus per-extension revision counts and storage sizes.
 * PurgeHistoryResult wraps a list of entries with Start, Limit and Total integers.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Purge
{
    public class PurgeHistoryEntry
    {
        public Guid Id;
        public string RepositoryName;
        public PurgeStatus Status;
        public SEID Owner;
        public DateTime CalculationUtcTimeStamp;
        public DateTime StartUtcTimeStamp;
        public DateTime EndUtcTimeStamp;
        public List<FileType> FileTypes;
        #region Default constructor
        public PurgeHistoryEntry() { }
        #endregion
        public class FileType
        {
            public string Extension;
            public long StorageSizeInBytes;
            public int NumRevisions;
        }
    }
    public class PurgeHistoryResult
    {
        public int Start;
        public int Limit;
        public int Total;
        public List<PurgeHistoryEntry> History;
        #region Default constructor
        public PurgeHistoryResult() { }
        #endregion
    }
}
