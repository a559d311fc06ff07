/*
 * Holds a plain data snapshot of a server process with no logic of its own. It groups timing and
 * version data, network byte counters, worker thread counts and queue length, request and
 * operation statistics over the last hour and minute, .NET ThreadPool figures and memory sizes. It
 * also carries three nested lists detailing active methods, open connections and per-method
 * statistics.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.WatchDog
{
    public class HoundDogInfo
    {
        public DateTime UtcTimestamp;
        public string Version;
        public DateTime ProcessStartUtcTime;

        public long SentBytes;
        public long RecvBytes;
        public int ThreadsMax;
        public int ThreadsFree;
        public int ThreadsCreated;
        public int EnqueuedRequests;

        /// <summary>
        /// Request counts and times are kept in pairs, one over the last hour and one over the last
        /// minute, as the field names show.
        /// </summary>
        public int LastHourRequestCount;
        public int LastMinuteRequestCount;
        public int LastHourProcTime;
        public int LastMinuteProcTime;
        public int LastHourNetworkTime;
        public int LastMinuteNetworkTime;

        /// <summary>
        /// Each AvgTime field is paired with the Calls field that follows it, giving an average and
        /// the number of calls for each operation over the last hour.
        /// </summary>
        public long LastHourRequestAvgTime;
        public int LastHourRequestCalls;
        public long LastHourGetDataAvgTime;
        public int LastHourGetDataCalls;
        public long LastHourInsertDataAvgTime;
        public int LastHourInsertDataCalls;
        public long LastHourLoadTreeAvgTime;
        public int LastHourLoadTreeCalls;
        public double LastHourLoadIndex;

        public int DotNetThreadPoolThreads;
        public int DotNetThreadPoolMinThreads;
        public long DotNetThreadPoolQueue;

        public long VirtualMemorySize;
        public long PrivateMemorySize;
        public long WorkingSet;
        public long GcTotalMemory;

        /// <summary>
        /// These are fields with no initializer, so they stay null until filled; consumers must
        /// handle null as well as empty.
        /// </summary>
        public List<ActiveMethod> ActiveMethods;
        public List<OpenConnection> OpenConnections;
        public List<MethodStat> MethodStats;

        /// <summary>
        /// One entry per method call in progress, with who made it, over which protocol and
        /// security mode, and when it started.
        /// </summary>
        public class ActiveMethod
        {
            public string Name;
            public long Id;
            public string Ip;
            public DateTime StartUtcTime;
            public string Status;
            public string Protocol;
            public string Security;
            public string User;
        }

        /// <summary>
        /// One entry per open connection, recording when it was created, when it entered its
        /// current status and how many requests it has served.
        /// </summary>
        public class OpenConnection
        {
            public long Id;
            public string Port;
            public string From;
            public string Protocol;
            public string Status;
            public DateTime UtcDateEnteredCurrentStatus;
            public DateTime UtcDateCreated;
            public long Requests;
        }

        /// <summary>
        /// Per-method counterpart of the top-level request statistics. Process times are in
        /// milliseconds, and averages are given for the last hour and the last minute.
        /// </summary>
        public class MethodStat
        {
            public string MethodName;
            public int LastHourRequestCount;
            public int LastMinRequestCount;
            public int LastHourProcessTimeMsec;
            public int LastMinProcessTimeMsec;
            public double LastHourProcAvg;
            public double LastMinProcAvg;
        }
    }
}
