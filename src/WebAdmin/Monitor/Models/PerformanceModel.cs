/*
 * Carries the figures the performance page shows as plain settable properties, with no logic of
 * its own. Whatever builds it sets each field, and a field left unset keeps its type's default,
 * such as 0, TimeSpan.Zero or DateTime.MinValue.
 */
using System;

namespace WebAdmin.Monitor.Models
{
    /// <summary>
    /// Last-hour call figures, transferred bytes, and the state of the server process and its
    /// garbage collector.
    /// </summary>
    public class PerformanceModel
    {
        /// <summary>
        /// Each kind of call has a pair of figures, an average time and a number of calls, set side
        /// by side.
        /// </summary>
        public long RequestAvgTime { get; set; }
        public int RequestCalls { get; set; }
        public long GetDataAvgTime { get; set; }
        public int GetDataCalls { get; set; }
        public long InsertDataAvgTime { get; set; }
        public int InsertDataCalls { get; set; }
        public long LoadTreeAvgTime { get; set; }
        public int LoadTreeCalls { get; set; }
        public double LoadIndex { get; set; }

        /// <summary>
        /// Byte totals are longs, so they can go past the int limit of about 2.1 billion.
        /// </summary>
        public long SentBytes { get; set; }
        public long ReceivedBytes { get; set; }

        /// <summary>
        /// From here on the figures describe the server process; the memory sizes are in bytes, as
        /// their names say.
        /// </summary>
        public int ProcId { get; set; }
        public int HandleCount { get; set; }
        public int ThreadCount { get; set; }
        public long NonPagedMemoryBytes { get; set; }
        public long PagedMemoryBytes { get; set; }
        public long PagedSystemMemoryBytes { get; set; }
        public long PeakPagedMemoryBytes { get; set; }
        public long PeakVirtualMemoryBytes { get; set; }
        public long PeakWorkingsetMemoryBytes { get; set; }
        public long PrivateMemoryBytes { get; set; }
        public long VirtualMemoryBytes { get; set; }
        public long WorkingSetBytes { get; set; }
        public DateTime StartTime { get; set; }
        public TimeSpan PrivilegedProcTime { get; set; }
        public TimeSpan UserProcTime { get; set; }
        public TimeSpan TotalProcTime { get; set; }
        /// <summary>
        /// Garbage collector figures, one for each of generations 0 to 2, then a byte total.
        /// </summary>
        public int GarbageGen0 { get; set; }
        public int GarbageGen1 { get; set; }
        public int GarbageGen2 { get; set; }
        public long GarbageTotalBytes { get; set; }
    }
}
