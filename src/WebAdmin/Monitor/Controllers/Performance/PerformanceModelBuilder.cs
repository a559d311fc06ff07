/*
 * Gathers one snapshot of server performance for the monitor page from three sources: last-hour
 * call statistics, total bytes sent and received, and the current process and garbage collector.
 * Each value is copied into the model as read, with no averaging or conversion here.
 */
using System;
using System.Diagnostics;

using PlasticPipe.Server;

using Codice.CM.Common.Serialization;
using WebAdmin.Monitor.Models;

namespace WebAdmin.Monitor.Controllers.Performance
{
    public static class PerformanceModelBuilder
    {
        public static PerformanceModel Build()
        {
            PerformanceModel result = new PerformanceModel();

            //Last Hour
            MonitorStats.Data data = CallLog.GetLastHourData();

            result.RequestAvgTime = data.RequestAvgTime;
            result.RequestCalls = data.RequestCalls;
            result.GetDataAvgTime = data.GetDataAvgTime;
            result.GetDataCalls = data.GetDataCalls;
            result.InsertDataAvgTime = data.InsertDataAvgTime;
            result.InsertDataCalls = data.InsertDataCalls;
            result.LoadTreeAvgTime = data.LoadTreeAvgTime;
            result.LoadTreeCalls = data.LoadTreeCalls;
            result.LoadIndex = data.LoadIndex;

            //Transferred bytes
            long sent_bytes,  received_bytes;
            // Both byte totals come from a single GetStats call through the out parameters.
            TransferStats.GetStats(out sent_bytes, out received_bytes);
            result.SentBytes = sent_bytes;
            result.ReceivedBytes = received_bytes;

            //System information
            Process proccess = Process.GetCurrentProcess();
            // The process figures describe only this server process; memory values are in bytes,
            // as the properties ending in 64 return them.
            result.ProcId = proccess.Id;
            result.HandleCount = proccess.HandleCount;
            result.ThreadCount = proccess.Threads.Count;
            result.NonPagedMemoryBytes = proccess.NonpagedSystemMemorySize64;
            result.PagedMemoryBytes = proccess.PagedMemorySize64;
            result.PagedSystemMemoryBytes = proccess.PagedSystemMemorySize64;
            result.PeakPagedMemoryBytes = proccess.PeakPagedMemorySize64;
            result.PeakVirtualMemoryBytes = proccess.PeakVirtualMemorySize64;
            result.PeakWorkingsetMemoryBytes = proccess.PeakWorkingSet64;
            result.PrivateMemoryBytes = proccess.PrivateMemorySize64;
            result.VirtualMemoryBytes = proccess.VirtualMemorySize64;
            result.WorkingSetBytes = proccess.WorkingSet64;
            result.StartTime = proccess.StartTime;
            result.PrivilegedProcTime = proccess.PrivilegedProcessorTime;
            result.UserProcTime = proccess.UserProcessorTime;
            // TotalProcessorTime is the sum of the privileged and user times stored just above.
            result.TotalProcTime = proccess.TotalProcessorTime;
            // CollectionCount gives the number of collections of each generation run since the
            // process started.
            result.GarbageGen0 = GC.CollectionCount(0);
            result.GarbageGen1 = GC.CollectionCount(1);
            result.GarbageGen2 = GC.CollectionCount(2);
            // Passing false reads the current heap estimate without forcing a collection first.
            result.GarbageTotalBytes = GC.GetTotalMemory(false);

            return result;
        }
    }
}
