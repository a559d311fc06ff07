/*
 * Writes diagnostic reports about the running server to an injected printer as fixed-width text
 * tables: process and thread-pool figures, running method calls, client connections, garbage
 * collector state, per-user transfer stats, blob cache age buckets, buffer pool, performance
 * counters and version. Each Print method stands alone and reads live data at the moment it is
 * called, so successive sections describe slightly different instants. Byte counts are shown in
 * megabytes or gigabytes through the two float helpers at the end. A static register lets other
 * components add their own report sections, which PrintExtendedStats prints in registration order.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Threading;

using PlasticPipe.Server;
using Codice.Utils;

using Codice.CM.Common.Serialization;
using Codice.Utils.Buffers;
using Codice.CM.PlasticCacheServer;
using System.Diagnostics;
using static PlasticPipe.Server.ConnectionFromClientList;

namespace Codice.CM.Server
{
    public class ServerStatsPrinter
    {
        public ServerStatsPrinter(IPrinter printer)
        {
            mPrinter = printer;
        }

        /// <summary>
        /// Prints one table row per entry, with labels padded left to 25 characters and values
        /// right-aligned in 20.
        /// </summary>
        public void PrintProcessInfo()
        {
             // GetCurrentProcess returns the process hosting this code, so the null check only
             // guards the early return.
             Process proc = Process.GetCurrentProcess();
             if (proc == null)
                return;

             mPrinter.Print("PROCESS INFO"); //$NON-NLS-1$
             mPrinter.Print("{0, -25}\t{1,20}",
                 "Entry", "Value"); //$NON-NLS-1$ //$NON-NLS-2$
             mPrinter.Print("========================\t======================="); //$NON-NLS-1$
             mPrinter.Print("{0, -25}\t{1,20}", //$NON-NLS-1$
                 "Proc Id",  proc.Id);
             mPrinter.Print("{0, -25}\t{1,20}", //$NON-NLS-1$
                 "Handle count", proc.HandleCount); //$NON-NLS-1$
             mPrinter.Print("{0, -25}\t{1,20}", //$NON-NLS-1$
                 "Thread count", proc.Threads.Count);//$NON-NLS-1$

             mPrinter.Print("{0, -25}\t{1,20}", //$NON-NLS-1$
                "ThreadPool - Queue length", ThreadPool.PendingWorkItemCount); 
             mPrinter.Print("{0, -25}\t{1,20}", //$NON-NLS-1$
                "ThreadPool - Thread count", ThreadPool.ThreadCount);//$NON-NLS-1$

             // Memory values go through GetMb, so 1,572,864 bytes prints as "1.50 Mb" with
             // thousands grouping.
             mPrinter.Print("{0, -25}\t{1,20:0,0.00} Mb", //$NON-NLS-1$
                 "Non paged system mem", GetMb(proc.NonpagedSystemMemorySize64)); //$NON-NLS-1$
             mPrinter.Print("{0, -25}\t{1,20:0,0.00} Mb", //$NON-NLS-1$
                 "Paged mem size", GetMb(proc.PagedMemorySize64)); //$NON-NLS-1$
             mPrinter.Print("{0, -25}\t{1,20:0,0.00} Mb", //$NON-NLS-1$
                 "Paged system mem size", GetMb(proc.PagedSystemMemorySize64)); //$NON-NLS-1$
             mPrinter.Print("{0, -25}\t{1,20:0,0.00} Mb", //$NON-NLS-1$
                 "Peak paged mem size", GetMb(proc.PeakPagedMemorySize64)); //$NON-NLS-1$
             mPrinter.Print("{0, -25}\t{1,20:0,0.00} Mb", //$NON-NLS-1$
                 "Peak virtual mem size", GetMb(proc.PeakVirtualMemorySize64)); //$NON-NLS-1$
             mPrinter.Print("{0, -25}\t{1,20:0,0.00} Mb", //$NON-NLS-1$
                 "Peak working set", GetMb(proc.PeakWorkingSet64)); //$NON-NLS-1$
             mPrinter.Print("{0, -25}\t{1,20:0,0.00} Mb", //$NON-NLS-1$
                 "Private mem size", GetMb(proc.PrivateMemorySize64)); //$NON-NLS-1$
             mPrinter.Print("{0, -25}\t{1,20:0,0.00} Mb", //$NON-NLS-1$
                 "Virtual mem size", GetMb(proc.VirtualMemorySize64)); //$NON-NLS-1$
             mPrinter.Print("{0, -25}\t{1,20:0,0.00} Mb", //$NON-NLS-1$
                 "Working set", GetMb(proc.WorkingSet64)); //$NON-NLS-1$

             mPrinter.Print("{0, -25}\t{1,20}", //$NON-NLS-1$
                 "Start time",  proc.StartTime);
             mPrinter.Print("{0, -25}\t{1,20}", //$NON-NLS-1$
                 "Privileged proc time", proc.PrivilegedProcessorTime); //$NON-NLS-1$
             mPrinter.Print("{0, -25}\t{1,20}", //$NON-NLS-1$
                 "User proc time", proc.UserProcessorTime); //$NON-NLS-1$
             mPrinter.Print("{0, -25}\t{1,20}", //$NON-NLS-1$
                 "Total proc time", proc.TotalProcessorTime); //$NON-NLS-1$
             int maxThreadWorkers;
             int maxIOThreadWorkers;
             // GetAvailableThreads reports threads still free below the pool maximum, not the
             // maximum itself, which is why the rows are labelled as free threads.
             ThreadPool.GetAvailableThreads(out maxThreadWorkers, out maxIOThreadWorkers);
             mPrinter.Print("{0, -25}\t{1,20}", "Free worker threads", maxThreadWorkers);
             mPrinter.Print("{0, -25}\t{1,20}", "Free IO threads", maxIOThreadWorkers);
        }
        
        /// <summary>
        /// Prints a blank line, then either a "no calls" notice or a header, the table and a total,
        /// followed by the worker thread pool status.
        /// </summary>
        public void PrintMethodCalls()
        {
            mPrinter.Print("");
            // Only this snapshot decides whether the table is printed and supplies the total; the
            // rows come from a second fetch in PrintMethodCallsNoHeader, so the count can differ
            // from the rows if calls start or end in between.
            List<PlasticMethodCall> methodCalls = CallLog.GetRunningMethodCalls();
            if (methodCalls == null || methodCalls.Count == 0)
            {
                mPrinter.Print("NO ACTIVE METHOD CALLS");
                return;
            }

            mPrinter.Print("ACTIVE METHOD CALLS"); //$NON-NLS-1$
            PrintMethodCallsNoHeader();
            mPrinter.Print("Total calls: "+methodCalls.Count); //$NON-NLS-1$

            mPrinter.Print(WorkerThreadPool.Get().GetStatus());
        }

        /// <summary>
        /// Prints the running-call table without the section title, and prints nothing at all when
        /// there are no calls.
        /// </summary>
        public void PrintMethodCallsNoHeader()
        {
            List<PlasticMethodCall> methodCalls = CallLog.GetRunningMethodCalls();
            if (methodCalls == null || methodCalls.Count == 0)
                return;

            string format = "{0, 8} {1,-15} {2, -8} {3, -7} {4, -8} {5,-4} {6,-60} {7}"; //$NON-NLS-1$

            mPrinter.Print(format,
                "Request", "IP", "Time", "Status", "Protocol", "Sec", "Name", "User"); //$NON-NLS-1$ //$NON-NLS-2$ //$NON-NLS-3$ //$NON-NLS-4$ //$NON-NLS-5$

            // The header row prints all columns as text, so the row format swaps column 2 for a
            // time pattern with escaped colons.
            format = "{0,8} {1,-15} {2:hh\\:mm\\:ss} {3, -7} {4,-8} {5,-4} {6,-60} {7}"; //$NON-NLS-1$

            // One timestamp is captured so sorting and printing measure every call against the
            // same instant.
            DateTime utcNow = DateTime.UtcNow;

            methodCalls.Sort(delegate(
                PlasticMethodCall c1,
                PlasticMethodCall c2)
                {
                    // Comparing c2 to c1 sorts in descending order, so the longest-running call is
                    // listed first.
                    return c2.GetTime(utcNow).CompareTo(c1.GetTime(utcNow));
                }
            );
            
            foreach (PlasticMethodCall call in methodCalls)
            {
                string name = CallLog.GetNameFromMethodCall(call);
                mPrinter.Print(format,
                    call.RequestId, 
                    call.ClientAddress,
                    call.GetTime(utcNow),
                    call.CurrentStatus,
                    call.Protocol,
                    call.IsSslCall ? (object)call.SslProtocol : "None",
                    name,
                    call.UserName);
            }
        }

        /// <summary>
        /// Same structure as PrintMethodCalls: blank line, then a notice or a title, the table and
        /// a total taken from this first snapshot.
        /// </summary>
        public void PrintConnections()
        {
            mPrinter.Print("");

            List<IConnection> connections = ConnectionFromClientList.GetConnections();
            if (connections == null || connections.Count == 0)
            {
                mPrinter.Print("NO NETWORK CONNECTIONS");
                return;
            }

            mPrinter.Print("NETWORK CONNECTIONS"); //$NON-NLS-1$
            PrintConnectionsNoHeader();
            mPrinter.Print("Total connections: {0}", connections.Count); //$NON-NLS-1$
        }

        /// <summary>
        /// Prints the connection table without a title; does nothing when the list is null or
        /// empty.
        /// </summary>
        public void PrintConnectionsNoHeader()
        {
            List<IConnection> connections = ConnectionFromClientList.GetConnections();
            if (connections == null || connections.Count == 0)
                return;

            string format = "{0, -7} {1, -20} {2, -20} {3, -9} {4, -8} {5, -8} {6, -8} {7, 8}"; //$NON-NLS-1$

            mPrinter.Print(format, "id", "port", "from", "prot", "status", "since", "alive", "requests"); //$NON-NLS-1$ //$NON-NLS-2$ //$NON-NLS-3$ //$NON-NLS-4$ //$NON-NLS-5$ //$NON-NLS-6$ //$NON-NLS-7$ //$NON-NLS-8$

            connections.Sort(delegate(
                IConnection c1,
                IConnection c2)
                {
                    // Ascending order by creation time lists the oldest connection first.
                    return c1.GetUtcDateCreated().CompareTo(c2.GetUtcDateCreated());
                }
            );

            format = "{0, 7} {1, -20} {2, -20} {3, -6} {4, -8} {5, -8} {6, -8} {7, 8}"; //$NON-NLS-1$

            foreach (IConnection connection in connections)
            {
                // The "since" column is time spent in the current status and "alive" is time since
                // the connection was created, both measured from the current time.
                mPrinter.Print(format,
                    connection.GetId(),
                    connection.GetLocalEndPoint(),
                    connection.GetClientAddress(),
                    connection.GetUnderlyingProtocol(),
                    connection.GetCurrentStatus(),
                    GetNiceSpan(DateTime.UtcNow - connection.GetUtcDateEnteredCurrentStatus()),
                    GetNiceSpan(DateTime.UtcNow - connection.GetUtcDateCreated()),
                    connection.GetRequestAttendedCount());
            }
        }

        /// <summary>
        /// Total hours are truncated rather than wrapped at a day, so 1 day 3 h 5 min 9 s prints as
        /// "27:05:09".
        /// </summary>
        static string GetNiceSpan(TimeSpan span)
        {
            return String.Format("{0:00}:{1:00}:{2:00}", Math.Truncate(span.TotalHours), span.Minutes, span.Seconds); //$NON-NLS-1$
        }

        public void PrintGCUsage()
        {
            mPrinter.Print("");

            // Collection counts per generation since process start, grouped in thousands.
            mPrinter.Print("Gen0 GCs count:     {0,16:0,0}", GC.CollectionCount(0)); //$NON-NLS-1$
            mPrinter.Print("Gen1 GCs count:     {0,16:0,0}", GC.CollectionCount(1)); //$NON-NLS-1$
            mPrinter.Print("Gen2 GCs count:     {0,16:0,0}", GC.CollectionCount(2)); //$NON-NLS-1$
            // Passing false reads the current estimate without forcing a collection first.
            mPrinter.Print("GC total memory:    {0,16:0,0.00} MB", GetMb(GC.GetTotalMemory(false))); //$NON-NLS-1$

            // The returned data describes the most recent garbage collection, so the sections
            // below report that one collection.
            GCMemoryInfo info = GC.GetGCMemoryInfo();
            mPrinter.Print("GC Heap size:       {0,16:0,0.00} MB", GetMb(info.HeapSizeBytes)); 
            mPrinter.Print("GC fragmented size: {0,16:0,0.00} MB", GetMb(info.FragmentedBytes)); //$NON-NLS-1$
            mPrinter.Print("Physical load size: {0,16:0,0.00} MB", GetMb(info.MemoryLoadBytes)); //$NON-NLS-1$

            int gc_index = info.Generation;
            /* gc index */
            mPrinter.Print("");
            mPrinter.Print("Last GC info:");
            mPrinter.Print($"GC #{info.Index}: gen{gc_index}, concurrent: {info.Concurrent}, compacting: {info.Compacted}, pinned objs: {info.PinnedObjectsCount}, fReachable objs: {info.FinalizationPendingCount}");//$NON-NLS-1$
            StringBuilder pause = new StringBuilder(/* capacity */ 16);
            foreach (TimeSpan gcpause in info.PauseDurations)
            {
                // Zero-length pause slots are skipped, so only pauses that actually happened
                // appear in the list.
                if (gcpause.TotalMilliseconds > 0)
                {
                    pause.AppendFormat("{0:0,0.00} ms ", gcpause.TotalMilliseconds);//$NON-NLS-1$
                }
            }
            mPrinter.Print("Pauses: {0}", pause.ToString()); //$NON-NLS-1$

            /* generation info */
            mPrinter.Print("                 Before                             After");
            for (int i = 0; i < info.GenerationInfo.Length; ++i)
            {
                GCGenerationInfo genInfo = info.GenerationInfo[i];
                // Fragmentation as a percentage of the generation's size; for example 2 MB free in
                // an 8 MB generation gives 25.00, and a 0/0 case yields NaN, which is printed as
                // "N/A".
                double fBefore = (double)genInfo.FragmentationBeforeBytes * 100 / genInfo.SizeBeforeBytes;
                double fAfter = (double)genInfo.FragmentationAfterBytes * 100 / genInfo.SizeAfterBytes;
                // Indexes 0 to 2 are the numbered generations, 3 the large object heap and 4 the
                // pinned object heap; any further index is labelled "???".
                string type = i switch
                {
                    0 => $"gen{i}",
                    1 => $"gen{i}",
                    2 => $"gen{i}",
                    3 => " LOH",
                    4 => " POH",
                    _ => " ???"
                };

                string frag_before = double.IsNaN(fBefore) ? "N/A" : $"{fBefore,6:0.00}% free";
                string frag_after = double.IsNaN(fAfter) ? "N/A" : $"{fAfter,6:0.00}% free";

                float sizeBefore = GetMb(genInfo.SizeBeforeBytes);
                float sizeAfter = GetMb(genInfo.SizeAfterBytes);

                mPrinter.Print($"   {type} {sizeBefore,16:0,0.00} MB ({frag_before}) {sizeAfter,16:0,0.00} MB ({frag_after})");
            }
        }

        /// <summary>
        /// Delegates the formatting of per-user transfer figures to TransferStats and prints the
        /// result as one block.
        /// </summary>
        public void PrintUserStats()
        {
            mPrinter.Print("");
            mPrinter.Print("USER STATS"); //$NON-NLS-1$
            mPrinter.Print(TransferStats.GetStats());
        }

        public void PrintNumClientConnections()
        {
            mPrinter.Print("");
            mPrinter.Print("ACTIVE CLIENT CONNECTIONS: {0}", PlasticPipe.Server.ConnectionFromClientList.GetCount()); //$NON-NLS-1$
        }

        /// <summary>
        /// Groups cache entries into last-use age buckets and prints, per bucket, the share and
        /// count of segments and the share and total of their size.
        /// </summary>
        public void PrintBlobCacheStats(List<ProxyLeastRecentlyUsed.Entry> entries)
        {
            DateTime now = DateTime.UtcNow;

            string[] intervals = new string[] {
            "   < 1 min", //$NON-NLS-1$
            "   1-5 min", //$NON-NLS-1$
            "  5-10 min", //$NON-NLS-1$
            " 10-30 min", //$NON-NLS-1$
            " 30-60 min", //$NON-NLS-1$
            "  1-6 hour", //$NON-NLS-1$
            " 6-12 hour", //$NON-NLS-1$
            "12-18 hour", //$NON-NLS-1$
            "18-24 hour", //$NON-NLS-1$
            " > 24 hour", //$NON-NLS-1$
        };

            // Each slot holds the oldest last-use time still belonging to the matching label; slot
            // 0 is the largest possible tick value, so the bucket search below always stops by
            // index 0.
            long[] intervalsTicks = new long[] {
                DateTime.MaxValue.Ticks,
                (now - TimeSpan.FromMinutes(1)).Ticks,
                (now - TimeSpan.FromMinutes(5)).Ticks,
                (now - TimeSpan.FromMinutes(10)).Ticks,
                (now - TimeSpan.FromMinutes(30)).Ticks,
                (now - TimeSpan.FromHours(1)).Ticks,
                (now - TimeSpan.FromHours(6)).Ticks,
                (now - TimeSpan.FromHours(12)).Ticks,
                (now - TimeSpan.FromHours(18)).Ticks,
                (now - TimeSpan.FromHours(24)).Ticks,
        };

            ulong[] numSegments = new ulong[intervals.Length];
            long[] sizesBytes = new long[intervals.Length];
            // Starts at the oldest bucket; the index only moves toward newer buckets and is never
            // reset between entries, so entries are expected in ascending order of last use, and
            // an entry older than its predecessor stays in the predecessor's bucket.
            int index = intervalsTicks.Length - 1;

            foreach (ProxyLeastRecentlyUsed.Entry entry in entries)
            {
                long ticksSinceUse = entry.LastUtcUseTicks;
                // Steps to newer buckets while the entry is more recent than the bucket's limit.
                // For an entry used 3 minutes ago the index falls from 9 until slot 1 (one minute
                // ago), which is not older than the entry, so it lands in "1-5 min".
                while (intervalsTicks[index] < ticksSinceUse)
                {
                    index--;
                }

                numSegments[index]++;
                sizesBytes[index] += entry.SizeInBytes;
            }

            long totalSize = 0;
            foreach (long size in sizesBytes)
            {
                totalSize += size;
            }

            mPrinter.Print("Blob cache stats:"); //$NON-NLS-1$
            mPrinter.Print("==============================="); //$NON-NLS-1$
            mPrinter.Print("Last access      Segments            Size"); //$NON-NLS-1$

            // With no entries there are no rows, only the totals line, and the per-entry
            // percentages are never divided by zero.
            if (entries.Count > 0)
            {
                for (int i = 0; i < numSegments.Length; i++)
                {
                    // When all segments have zero size the size-share column has no meaningful
                    // denominator, so a shorter row without it is printed.
                    if (totalSize == 0)
                    {
                        mPrinter.Print("{0} | {1, 4:0.0}% ({2, 8}) | {3:0,0.00} GB", //$NON-NLS-1$
                            intervals[i],
                            ((float)(numSegments[i]) / entries.Count) * 100,
                            numSegments[i],
                            GetGb(sizesBytes[i]));
                        continue;
                    }

                    mPrinter.Print("{0} | {1, 4:0.0}% {2, 8} | {3, 4:0.0}% {4, 8:0,0.00} GB", //$NON-NLS-1$
                        intervals[i],
                        ((float)(numSegments[i]) / entries.Count) * 100,
                        numSegments[i],
                        ((float)(sizesBytes[i]) / totalSize) * 100,
                        GetGb(sizesBytes[i]));
                }
            }

            mPrinter.Print("");
            mPrinter.Print("Total segments: {0}, total size: {1:0,0.00} GB",//$NON-NLS-1$
                entries.Count,
                GetGb(totalSize));
        }

        public void PrintBufferPoolStats()
        {
            // The shared pool formats its own statistics; each returned string is printed as one
            // line.
            List<string> stats = FlexibleBufferPool.Shared.GetStats();
            mPrinter.Print("");
            foreach (string stat in stats)
            {
                mPrinter.Print(stat);
            }
        }

        public void PrintExtendedStats()
        {
            ExtendedServerStatsRegister.PrintExtendedStats(mPrinter);
        }

        internal void PrintCounters()
        {
            mPrinter.Print("");

            mPrinter.Print("PERFORMANCE COUNTERS:");
            mPrinter.Print("===============================");

            // A null list ends the section after its header; a name whose counter cannot be found
            // is still printed, just without details.
            List<string> counters = PerformanceCounters.Get().List();
            if (counters == null)
                return;

            foreach(string counterName in counters)
            {
                mPrinter.Print(counterName);

                IPerformanceCounter perfCounter = PerformanceCounters.Get().Find(counterName);
                if (perfCounter == null)
                    continue;

                mPrinter.Print(perfCounter.Print());
            }
        }

        internal void PrintVersion()
        {
            // Reports the version of the assembly that contains this class.
            string exeVersion = typeof(ServerStatsPrinter).Assembly.GetName().Version.ToString();
            mPrinter.Print("PLASTIC SCM SERVER VERSION: {0}", exeVersion);
        }

        /// <summary>
        /// Divides by 1024 twice, so 1,048,576 bytes gives 1.0; float precision is enough for
        /// display.
        /// </summary>
        float GetMb(long val) { return (((float)val) / 1024) / 1024; }
        float GetGb(long val) { return (((float)val) / 1024) / 1024 / 1024; }

        private IPrinter mPrinter;
    }

    /// <summary>
    /// Shared, lock-protected list of extra report sections supplied by other components; nothing
    /// is ever removed from it.
    /// </summary>
    public static class ExtendedServerStatsRegister
    {
        public interface IExtendedServerStats
        {
            void PrintStats(IPrinter printer);
        }

        /// <summary>
        /// Duplicates are not filtered, so registering the same object twice prints its stats
        /// twice.
        /// </summary>
        public static void RegisterExtendedServerStats(IExtendedServerStats serverStats)
        {
            lock (mSyncLock)
            {
                mExtendedServerStatsRegister.Add(serverStats);
            }
        }

        /// <summary>
        /// Holds the lock while each registered section prints, so registrations from other threads
        /// wait until printing ends.
        /// </summary>
        internal static void PrintExtendedStats(IPrinter printer)
        {
            lock(mSyncLock)
            {
                foreach (IExtendedServerStats serverStats in mExtendedServerStatsRegister)
                {
                    serverStats.PrintStats(printer);
                }
            }
        }

        static readonly List<IExtendedServerStats> mExtendedServerStatsRegister =
            new List<IExtendedServerStats>();

        static readonly object mSyncLock = new object();
    }
}
