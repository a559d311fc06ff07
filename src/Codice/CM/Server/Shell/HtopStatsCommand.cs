/*
 * Answers the requests behind the interactive performance view. One request gets process identity,
 * one gets live thread and transfer counters, and one gets recent method calls. Each handler
 * builds an object, serializes it with Json.NET and sends it as a single raw ack line, then result
 * 0 from a finally block. PrintRaw is used so the braces in the JSON are not read as format items.
 */
using System;
using System.Diagnostics;
using System.Reflection;

using Newtonsoft.Json;

using Codice.CM.Common.Serialization;
using Codice.CM.Server.WatchDog;
using PlasticPipe.Server;
using static PlasticPipe.Server.MonitorStats;

namespace Codice.CM.Server.Shell
{
    internal static class HtopStatsCommand
    {
        /// <summary>
        /// Public fields, because Json.NET serializes these into the JSON that is sent.
        /// </summary>
        public class HtopInfo
        {
            public string Version;
            public DateTime ProcessStartTime;
        }

        public class HtopStats
        {
            public long SentBytes;
            public long RecvBytes;

            public int ThreadsMax;
            public int ThreadsFree;
            public int ThreadsCreated;
            public int EnqueuedRequests;

            public CurrentData Current;
        }

        internal static void GetInfo(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                HtopInfo info = new HtopInfo();
                AssemblyTitleAttribute att = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(
                    Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute));

                // Formatted as "<assembly version> (<assembly title>)".
                info.Version = string.Format(
                    "{0} ({1})",
                    Assembly.GetExecutingAssembly().GetName().Version,
                    att.Title);

                // The process start time lets the client work out uptime.
                info.ProcessStartTime = Process.GetCurrentProcess().StartTime;

                printer.PrintRaw(JsonConvert.SerializeObject(info));
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }

        internal static void GetStats(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                HtopStats stats = new HtopStats();

                // WorkerThreadPool.Get() is called for each value, and the out arguments write
                // straight into the stats fields.
                stats.ThreadsMax = WorkerThreadPool.Get().GetMaxThreads();
                WorkerThreadPool.Get().GetStatus(out stats.EnqueuedRequests, 
                    out stats.ThreadsCreated, out stats.ThreadsFree);

                TransferStats.GetStats(out stats.SentBytes, out stats.RecvBytes);

                // The current UTC time is passed in to pick the last-minute window of call data.
                stats.Current = CallLog.GetLastMinuteData(DateTime.UtcNow);

                printer.PrintRaw(JsonConvert.SerializeObject(stats));
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }

        internal static void GetRequests(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                // The method list for the current UTC time is serialized as is.
                MethodList methods = CallLog.GetLastMethodList(DateTime.UtcNow);
                printer.PrintRaw(JsonConvert.SerializeObject(methods));
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}
