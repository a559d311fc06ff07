/*
 * Runs a background thread that builds a snapshot of server health about every five seconds and
 * writes it as JSON to a file named from the current process id, so another process can read it.
 * Start builds the object and starts the thread. Stop ends the loop, waits for the thread, then
 * removes the JSON file and its lock file. Every write, and the final delete, happens while
 * holding a FileMutex on a separate lock file, so a reader never sees a half-written or vanishing
 * file. Build gathers the snapshot from the worker pool, the call log, the client connection list,
 * the .NET thread pool and process memory counters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

using Codice.LogWrapper;
using Codice.Utils;

using Newtonsoft.Json;

using PlasticPipe.Server;
using Codice.Utils;

namespace Codice.CM.Server.WatchDog
{
    public class HoundDogThread
    {
        /// <summary>
        /// The constructor is private, so callers always get an instance that is already running
        /// and must call Stop on it to end the loop.
        /// </summary>
        internal static HoundDogThread Start()
        {
            HoundDogThread result = new HoundDogThread();
            result.mThread.Start();
            return result;
        }

        internal void Stop()
        {
            // This flag is set first so that Run leaves its loop. Run checks it at least once a
            // second, so the Join below waits about a second plus any dump in progress.
            mbFinished = true;

            if (mThread == null)
                return;

            mThread.Join();

            // The JSON file is deleted under the same lock that Run writes under, and only after
            // Join, so no later dump can recreate it.
            mFileLock.WaitOne();
            try
            {
                if (File.Exists(mFilePath))
                    File.Delete(mFilePath);
            }
            finally
            {
                mFileLock.Release();
            }

            // The lock file is removed last, after the mutex is released, because the mutex itself
            // is backed by this file.
            if (File.Exists(mFileLockPath))
                File.Delete(mFileLockPath);
        }

        internal void Run()
        {
            // Sleeping in one-second steps instead of the whole interval lets Stop take effect
            // within about a second while dumps still happen about every five seconds.
            TimeSpan interval = TimeSpan.FromSeconds(5);
            DateTime lastDump = DateTime.Now;

            while (!mbFinished)
            {
                if (DateTime.Now - lastDump < interval)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                // The timestamp is reset before building, so a failed dump is retried on the next
                // interval rather than on every pass.
                lastDump = DateTime.Now;
                try
                {
                    // The snapshot is built outside the lock, so the file is held only for the
                    // write itself.
                    HoundDogInfo data = Build();

                    mFileLock.WaitOne();
                    try
                    {
                        File.WriteAllText(mFilePath, JsonConvert.SerializeObject(data));
                    }
                    finally
                    {
                        mFileLock.Release();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in Build or in the write is logged and the loop keeps going;
                    // only mbFinished ends it.
                    mLog.ErrorFormat(
                        "Unable to dump hounddog info. Error: {0}", ex.Message);
                    mLog.DebugFormat("Stack trace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Fills a HoundDogInfo from several process-wide sources, reading each source once, so
        /// different sections are sampled at slightly different moments.
        /// </summary>
        internal static HoundDogInfo Build()
        {
            // This one instant is used both as the snapshot timestamp and as the reference time
            // for the per-method statistics below.
            DateTime now = DateTime.UtcNow;

            HoundDogInfo result = new HoundDogInfo();
            result.UtcTimestamp = now;

            AssemblyTitleAttribute assemblyTitle = (AssemblyTitleAttribute)
                Attribute.GetCustomAttribute(
                    Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute));

            // The version string has the form '<assembly version> (<assembly title>)'.
            result.Version = string.Format("{0} ({1})",
                Assembly.GetExecutingAssembly().GetName().Version, assemblyTitle.Title);

            Process currentProcess = Process.GetCurrentProcess();

            result.ProcessStartUtcTime = currentProcess.StartTime.ToUniversalTime();

            result.ThreadsMax = WorkerThreadPool.Get().GetMaxThreads();

            WorkerThreadPool.Get().GetStatus(
                out result.EnqueuedRequests,
                out result.ThreadsCreated,
                out result.ThreadsFree);

            Codice.CM.Common.Serialization.TransferStats.GetStats(
                out result.SentBytes, out result.RecvBytes);

            // The returned data carries both last-minute and last-hour totals of network time,
            // processing time and request count, which are copied field by field below.
            MonitorStats.CurrentData requestsLastMinute =
                CallLog.GetLastMinuteData(DateTime.UtcNow);

            result.LastHourNetworkTime = requestsLastMinute.LastHourNetworkTime;
            result.LastHourProcTime = requestsLastMinute.LastHourProcTime;
            result.LastHourRequestCount = requestsLastMinute.LastHourRequestCount;
            result.LastMinuteNetworkTime = requestsLastMinute.LastMinuteNetworkTime;
            result.LastMinuteProcTime = requestsLastMinute.LastMinuteProcTime;
            result.LastMinuteRequestCount = requestsLastMinute.LastMinuteRequestCount;

            result.ActiveMethods = new System.Collections.Generic.List<HoundDogInfo.ActiveMethod>();

            var runningCalls = CallLog.GetRunningMethodCalls();

            // Each running call gets one entry. Security holds the SSL protocol name for SSL calls
            // and 'None' otherwise.
            foreach (var runningCall in runningCalls)
            {
                string methodName = CallLog.GetNameFromMethodCall(runningCall);
                result.ActiveMethods.Add(new HoundDogInfo.ActiveMethod(){
                    Id = runningCall.RequestId,
                    Ip = runningCall.ClientAddress,
                    Name = methodName,
                    User = runningCall.UserName,
                    StartUtcTime = runningCall.StartUtcTime,
                    Status = runningCall.CurrentStatus,
                    Protocol = runningCall.Protocol,
                    Security = runningCall.IsSslCall ?
                        runningCall.SslProtocol.ToString() : "None"
                });
            }

            result.OpenConnections = new System.Collections.Generic.List<HoundDogInfo.OpenConnection>();

            System.Collections.Generic.List<ConnectionFromClientList.IConnection> connections =
                ConnectionFromClientList.GetConnections();

            // Each open client connection gets one entry, with its status rendered as text and its
            // count of attended requests.
            foreach (ConnectionFromClientList.IConnection con in connections)
            {
                result.OpenConnections.Add(new HoundDogInfo.OpenConnection()
                {
                    Id = con.GetId(),
                    Port = con.GetLocalEndPoint(),
                    From = con.GetClientAddress(),
                    Protocol = con.GetUnderlyingProtocol(),
                    Status = con.GetCurrentStatus().ToString(),
                    UtcDateEnteredCurrentStatus = con.GetUtcDateEnteredCurrentStatus(),
                    UtcDateCreated = con.GetUtcDateCreated(),
                    Requests = con.GetRequestAttendedCount()
                });
            }

            result.MethodStats = new System.Collections.Generic.List<HoundDogInfo.MethodStat>();

            MonitorStats.MethodList methods = CallLog.GetLastMethodList(now);
            foreach (MonitorStats.MethodInfo method in methods.Items)
            {
                // Entries whose method name is not a defined PlasticMethods value are skipped, so
                // only known protocol methods reach MethodStats.
                if (!Enum.IsDefined(typeof(PlasticPipe.PlasticProtocol.Messages.PlasticMethods), method.MethodName))
                    continue;

                result.MethodStats.Add(new HoundDogInfo.MethodStat()
                {
                    MethodName = CallLog.MethodNameToString(method.MethodName),
                    LastMinRequestCount = method.LastMinRequestCount,
                    LastMinProcessTimeMsec = method.LastMinProcessTimeMsec,
                    LastMinProcAvg = method.LastMinProcAvg,
                    LastHourRequestCount = method.LastHourRequestCount,
                    LastHourProcessTimeMsec = method.LastHourProcessTimeMsec,
                    LastHourProcAvg = method.LastHourProcAvg,
                });
            }

            // These are last-hour averages and call counts for all requests and for the get-data,
            // insert-data and load-tree groups, plus the load index.
            MonitorStats.Data lastHourMethods = CallLog.GetLastHourData();

            result.LastHourRequestAvgTime = lastHourMethods.RequestAvgTime;
            result.LastHourRequestCalls = lastHourMethods.RequestCalls;
            result.LastHourGetDataAvgTime = lastHourMethods.GetDataAvgTime;
            result.LastHourGetDataCalls = lastHourMethods.GetDataCalls;
            result.LastHourInsertDataAvgTime = lastHourMethods.InsertDataAvgTime;
            result.LastHourInsertDataCalls = lastHourMethods.InsertDataCalls;
            result.LastHourLoadTreeAvgTime = lastHourMethods.LoadTreeAvgTime;
            result.LastHourLoadTreeCalls = lastHourMethods.LoadTreeCalls;
            result.LastHourLoadIndex = lastHourMethods.LoadIndex;

            result.DotNetThreadPoolThreads = ThreadPool.ThreadCount;
            // Only the minimum worker count is kept; the second out value is discarded.
            ThreadPool.GetMinThreads(
                out result.DotNetThreadPoolMinThreads,
                out int dotNetThreadPoolMaxThreads);
            result.DotNetThreadPoolQueue = ThreadPool.PendingWorkItemCount;

            // Memory figures are in bytes. GetTotalMemory(false) reports the managed heap without
            // forcing a collection first.
            result.WorkingSet = currentProcess.WorkingSet64;
            result.VirtualMemorySize = currentProcess.VirtualMemorySize64;
            result.PrivateMemorySize = currentProcess.PrivateMemorySize64;
            result.GcTotalMemory = GC.GetTotalMemory(false);

            return result;
        }

        /// <summary>
        /// Stop writes this flag on the caller's thread and Run polls it on the dump thread, hence
        /// volatile.
        /// </summary>
        volatile bool mbFinished;

        readonly FileMutex mFileLock;
        readonly string mFilePath;
        readonly string mFileLockPath;

        static readonly ILog mLog = LogManager.GetLogger("Hounddog");

        readonly Thread mThread;

        /// <summary>
        /// Both paths derive from the process id, so each server process writes its own file. The
        /// thread is a background thread, so it does not keep the process alive.
        /// </summary>
        HoundDogThread()
        {
            mFilePath = HoundDogFile.GetFilePath(Process.GetCurrentProcess().Id);

            mThread = new Thread(this.Run);
            mThread.Name = "HoundDogThread";
            mThread.IsBackground = true;
            mFileLockPath = HoundDogFile.GetFileLockPath(mFilePath);
            mFileLock = new FileMutex(mFileLockPath);
        }
    }
}
