/*
 * Runs a background monitor that, every five seconds, samples the server's WorkerThreadPool and
 * the .NET ThreadPool. When the worker pool is saturated (running threads at or above its
 * maximum), it checks for long-busy threads and for sustained high queue load, using the previous
 * iteration's counts for the load check. The .NET pool counters feed a DotNetThreadPoolStats
 * instance that raises an alert level when work piles up faster than it completes. Each problem is
 * logged with a server stats dump, written to the ProcessChannel as a "warning", "anomaly" or
 * "logthreadstacks" line, and, for warnings, sent to the node health topic. Stop only sets a flag
 * under mLock, which the loop reads after each sleep.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using PlasticPipe.Server;

using Codice.LogWrapper;

namespace Codice.CM.Server.WatchDog
{
    public class AlertWatchDogAboutProblems
    {
        /// <summary>
        /// A null channel means no thread is started at all. Otherwise each call starts one
        /// background thread running Run.
        /// </summary>
        internal void Start(
            ProcessChannel channel,
            IActiveAlertTopic nodeHealthTopic)
        {
            if (channel == null)
                return;

            // A background thread does not keep the process alive at exit.
            Thread thrAlert = new Thread(() => { Run(channel, nodeHealthTopic); });
            thrAlert.Name = STR_THREAD_NAME;
            thrAlert.IsBackground = true;
            thrAlert.Start();
        }

        /// <summary>
        /// Returns at once without waiting; the loop notices the flag only after its current sleep,
        /// so it can run up to one more five-second iteration.
        /// </summary>
        internal void Stop()
        {
            lock (mLock)
            {
                mbStopped = true;
            }
        }

        void Run(ProcessChannel channel, IActiveAlertTopic nodeHealthTopic)
        {
            mLog.InfoFormat(STR_WATCHDOG_STARTED);

            TimeSpan eachSleepTime = TimeSpan.FromSeconds(SLEEP_SECONDS_EACH_ITERATION);

            // With samples every five seconds, judging starts once more than 6 samples exist, so
            // about 35 seconds after start. The last 12 samples, about one minute, are kept. A
            // warning needs the alert level to climb to 3.
            DotNetThreadPoolStats dotNetThreadPoolStats = new DotNetThreadPoolStats(
                maxAlertLevel: 3,
                minSamplesToConsider: 6,
                maxSamplesToKeep: 12);

            // Starting both at zero means the first saturated iteration can never report an
            // anomaly. NotifyLoadAnomalyIfNecessary returns early because 0 enqueued is within
            // both limits for the previous sample.
            int lastEnqueuedWorkItemsCount = 0;
            int lastRunningThreadsCount = 0;
            
            while (!Stopped())
            {
                Thread.Sleep(eachSleepTime);

                WorkerThreadPool workerThreadPool = WorkerThreadPool.Get();

                int maxThreads = workerThreadPool.GetMaxThreads();
                workerThreadPool.GetStatus(
                    out int enqueuedWorkItemsCount,
                    out int runningThreadsCount,
                    out int freeThreads);

                // The busy-thread and load-anomaly checks run only while the worker pool is
                // saturated; the .NET pool and stuck-thread checks below run every iteration.
                if (runningThreadsCount >= maxThreads)
                {
                    WarnBusyThreadsIfNecessary(
                        channel, 
                        nodeHealthTopic,
                        mPrintServerStats, 
                        enqueuedWorkItemsCount, 
                        runningThreadsCount, 
                        freeThreads, 
                        ServerConf.Get().GetSecondsToConsiderThreadBusy(), 
                        LOW_LEVEL_THRESHOLD);
                    
                    NotifyLoadAnomalyIfNecessary(
                        channel,
                        nodeHealthTopic,
                        mPrintServerStats,
                        lastEnqueuedWorkItemsCount,
                        lastRunningThreadsCount,
                        enqueuedWorkItemsCount,
                        runningThreadsCount,
                        freeThreads,
                        HIGH_LOAD_THRESHOLD,
                        HIGH_LOAD_THRESHOLD_PER_THREAD);
                }

                // These are process-wide .NET ThreadPool counters, separate from the server's own
                // WorkerThreadPool read above.
                long queuedWorkItems = System.Threading.ThreadPool.PendingWorkItemCount;
                int threadsCount = System.Threading.ThreadPool.ThreadCount;
                long completedWorkItems = System.Threading.ThreadPool.CompletedWorkItemCount;

                dotNetThreadPoolStats.AddSample(
                    DateTime.UtcNow,
                    queuedWorkItems,
                    completedWorkItems,
                    threadsCount);

                if (dotNetThreadPoolStats.ShouldEmitWarning())
                {
                    string warning = string.Format(
                        STR_DOTNETTHREADPOOL_WARNING,
                        queuedWorkItems,
                        threadsCount);

                    mLog.Warn(warning);

                    mPrintServerStats.Print();
                    channel.WriteLine(new ProcessChannel.Line("warning", warning));
                    nodeHealthTopic.Warning(warning);
                }

                LogThreadStacksIfNecessary(channel, mPrintServerStats);

                // Stored on every iteration, saturated or not, so the anomaly check always
                // compares against the immediately preceding five-second sample.
                lastEnqueuedWorkItemsCount = enqueuedWorkItemsCount;
                lastRunningThreadsCount = runningThreadsCount;
            }

            mLog.InfoFormat(STR_WATCHDOG_FINISHED);
        }

        private bool Stopped()
        {
            lock (mLock)
            {
                return mbStopped;
            }
        }

        /// <summary>
        /// Finds threads busy longer than the configured stuck time and asks the other side of the
        /// channel to log their stacks, sending ids separated by spaces, for example "12 15 40". No
        /// previous-state check exists here, so the request repeats every iteration while those
        /// threads stay stuck.
        /// </summary>
        private static void LogThreadStacksIfNecessary(
            ProcessChannel channel,
            PrintServerStats printServerStats)
        {
            int secondsToConsiderThreadStuck = ServerConf.Get().GetSecondsToConsiderThreadStuck();
            List<int> threadIds = WorkerThreadPool.Get()
                .AllThreadIdsBusyMoreThanTheseSeconds(secondsToConsiderThreadStuck);

            if (threadIds.Count == 0)
                return;

            mLog.WarnFormat(
                STR_THREADS_STUCK,
                threadIds.Count,
                secondsToConsiderThreadStuck);

            printServerStats.Print();

            var logThreadStackCommand = new ProcessChannel.Line(
                "logthreadstacks",
                string.Join(" ", threadIds.ToArray()));
            channel.WriteLine(logThreadStackCommand);
        }

        /// <summary>
        /// Uses the fraction of worker threads busy longer than secondsToConsiderThreadBusy. Below
        /// lowLevelThreshold (0.8) nothing happens, and at 1.0 an all-threads-busy warning goes out
        /// and the method returns. Between those, it warns only if the queue holds at least twice
        /// the running threads and at least ten times the free ones. Example: with 0.85 busy, 100
        /// running and 5 free, 200 enqueued warns, while 150 does not because 150 &lt; 2 * 100.
        /// </summary>
        private static void WarnBusyThreadsIfNecessary(
            ProcessChannel channel,
            IActiveAlertTopic nodeHealthTopic,
            PrintServerStats printServerStats,
            int enqueuedWorkItemsCount,
            int runningThreadsCount,
            int freeThreads,
            int secondsToConsiderThreadBusy,
            double lowLevelThreshold)
        {
            double perUnitOfBusyThreads = WorkerThreadPool.Get()
                .GetPerUnitOfThreadsBusyMoreThanTheseSeconds(secondsToConsiderThreadBusy);

            if (perUnitOfBusyThreads < lowLevelThreshold)
                return;

            if (perUnitOfBusyThreads >= 1)
            {
                string message = string.Format(
                    STR_ALL_THREADS_BUSY,
                    secondsToConsiderThreadBusy);

                mLog.Warn(message);

                printServerStats.Print();
                channel.WriteLine(new ProcessChannel.Line("warning", message));
                nodeHealthTopic.Warning(message);
                return;
            }

            if (enqueuedWorkItemsCount < 2 * runningThreadsCount ||
                enqueuedWorkItemsCount < 10 * freeThreads)
                return;

            string warning = string.Format(
                STR_TEMPLATE_BUSY_THREADS_WARN,
                perUnitOfBusyThreads,
                secondsToConsiderThreadBusy,
                enqueuedWorkItemsCount,
                freeThreads,
                runningThreadsCount);

            mLog.Warn(warning);
            mLog.WarnFormat(STR_LOW_LEVEL_THRESHOLD, lowLevelThreshold);

            printServerStats.Print();
            channel.WriteLine(new ProcessChannel.Line("warning", warning));
            nodeHealthTopic.Warning(warning);
        }

        /// <summary>
        /// Reports only when both the previous and the current sample count as high load, meaning
        /// more than highLoadThreshold enqueued or more than maxLoadPerThread per running thread.
        /// Example with 100 running threads and a per-thread limit of 2: 201 enqueued is high load
        /// because 201 &gt; 200. A previous sample of 150 enqueued with 100 running is not, so no
        /// report is made.
        /// </summary>
        private static void NotifyLoadAnomalyIfNecessary(
            ProcessChannel channel,
            IActiveAlertTopic nodeHealthTopic,
            PrintServerStats printServerStats,
            int lastEnqueuedWorkItemsCount,
            int lastRunningThreadsCount,
            int enqueuedWorkItemsCount,
            int runningThreadsCount,
            int freeThreads,
            int highLoadThreshold,
            int maxLoadPerThread)
        {
            if (lastEnqueuedWorkItemsCount <= highLoadThreshold &&
                lastEnqueuedWorkItemsCount <= maxLoadPerThread * lastRunningThreadsCount)
                return;

            if (enqueuedWorkItemsCount <= highLoadThreshold &&
                enqueuedWorkItemsCount <= maxLoadPerThread * runningThreadsCount)
                return;

            string warning = string.Format(
                STR_ANOMALY_TEMPLATE,
                enqueuedWorkItemsCount,
                runningThreadsCount,
                freeThreads);

            mLog.Warn(warning);
            mLog.WarnFormat(STR_ANOMALY_THRESHOLD, highLoadThreshold, maxLoadPerThread);

            printServerStats.Print();
            channel.WriteLine(new ProcessChannel.Line("anomaly", warning));
            nodeHealthTopic.Warning(warning);
        }

        /// <summary>
        /// Dumps server statistics to this class's log at warning level. The first printer that
        /// throws ends the dump; the error is logged and swallowed, so the watchdog loop keeps
        /// running.
        /// </summary>
        class PrintServerStats
        {
            internal void Print()
            {
                try
                {
                    mPrinter.PrintProcessInfo();
                    mPrinter.PrintGCUsage();
                    mPrinter.PrintCounters();
                    mPrinter.PrintNumClientConnections();
                    mPrinter.PrintMethodCalls();
                    mPrinter.PrintConnections();
                    mPrinter.PrintUserStats();
                    mPrinter.PrintBufferPoolStats();
                    mPrinter.PrintExtendedStats();
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error printing stats: {0}", ex.Message);
                }
            }

            class LogPrinter : IPrinter
            {
                public void Print(string output, params object[] args)
                {
                    mLog.WarnFormat(output, args);
                }
            }

            readonly ServerStatsPrinter mPrinter = new ServerStatsPrinter(new LogPrinter());
        }

        /// <summary>
        /// Detects anomalies in the dotnet threadpool to alert of heavy load situations
        /// that could lead to thread starvation.
        /// </summary>
        /// <remarks>
        /// The dotnet thread pool starts with low concurrency but adds threads when it detects work
        /// is piling up. <see cref="DotNetThreadPoolStats"/> is designed to detect the
        /// situation of work accumulating in the queue (queuedItems > 0) while it is not
        /// being consumed fast enough (completedWorkItemsSincePreviousSample).
        /// </remarks>
        public class DotNetThreadPoolStats
        {
            /// <summary>
            /// Snapshot of the .NET pool at one moment. CompletedWorkItems is a cumulative counter,
            /// so the work done in an interval is the difference between two consecutive samples.
            /// </summary>
            internal readonly struct Sample
            {
                public readonly DateTime UtcNow;
                public readonly long QueuedWorkItems;
                public readonly long CompletedWorkItems;
                public readonly int ThreadsCount;

                public Sample(DateTime utcNow, long queuedWorkItems, long completedWorkItems, int threadsCount)
                {
                    UtcNow = utcNow;
                    QueuedWorkItems = queuedWorkItems;
                    CompletedWorkItems = completedWorkItems;
                    ThreadsCount = threadsCount;
                }
            }

            /// <summary>
            /// At least 2 samples are required because ShouldEmitWarning compares the last two. The
            /// minimum may not exceed the number of samples kept, since the list never grows past
            /// maxSamplesToKeep.
            /// </summary>
            public DotNetThreadPoolStats(
                int maxAlertLevel,
                int minSamplesToConsider,
                int maxSamplesToKeep)
            {
                if (minSamplesToConsider < 2)
                    throw new ArgumentException("minSamplesToConsider must be at least 2");

                if (minSamplesToConsider > maxSamplesToKeep)
                    throw new ArgumentException("minSamplesToConsider must less or equal than maxSamplesToKeep");

                mMaxAlertLevel = maxAlertLevel;
                mMinSamplesToConsider = minSamplesToConsider;
                mMaxSamplesToKeep = maxSamplesToKeep;
                mSamples = new List<Sample>(mMaxSamplesToKeep);

                mCurrentAlertLevel = 0;
            }

            /// <summary>
            /// The first sample is simply stored. A completed count lower than the last sample's
            /// means the counter wrapped, so the history is restarted with this one sample;
            /// mCurrentAlertLevel is left unchanged. Otherwise, at capacity the oldest sample is
            /// dropped first. For example, with 12 kept, adding a 13th removes index 0.
            /// </summary>
            public void AddSample(DateTime utcNow, long queuedWorkItems, long completedWorkItems, int threadsCount)
            {
                Sample sample = new(utcNow, queuedWorkItems, completedWorkItems, threadsCount);

                if (mSamples.Count < 1)
                {
                    mSamples.Add(sample);
                    return;
                }

                if (completedWorkItems < mSamples[mSamples.Count - 1].CompletedWorkItems)
                {
                    //Counter wrapped. mSamples.Clear() is used instead of creating a new List<Sample>
                    //mSamples list to reuse the allocated memory
                    mLog.WarnFormat("ThreadPool.CompletedWorkItemCount counter wrapped!");
                    mSamples.Clear();
                    mSamples.Add(sample);
                    return;
                }

                if (mSamples.Count >= mMaxSamplesToKeep)
                    mSamples.RemoveAt(0);

                mSamples.Add(sample);
            }

            /// <summary>
            /// Adjusts a persistent alert level from the last two samples and returns true only
            /// when it sits at mMaxAlertLevel. An empty queue resets the level to 0. A shrinking
            /// queue lowers it by one. A queue not consumed fast enough raises it by one, capped at
            /// the maximum. With a maximum of 3, three consecutive troubled samples give levels 1,
            /// 2, 3, and the third call returns true. Later troubled calls keep returning true.
            /// </summary>
            public bool ShouldEmitWarning()
            {
                if (mSamples.Count <= mMinSamplesToConsider)
                    return false;

                // A sample represents the thread pool status at a specific moment
                Sample latestSample = mSamples[mSamples.Count - 1];
                Sample previousSample = mSamples[mSamples.Count - 2];

                if (latestSample.QueuedWorkItems == 0)
                {
                    // Thread pool is up to date as of now.
                    // Resetting alarm level
                    mCurrentAlertLevel = 0;
                    return false;
                }

                if (latestSample.QueuedWorkItems < previousSample.QueuedWorkItems)
                {
                    // Thread pool still busy, but the queue is shrinking:
                    // decrease the alarm level

                    if (mCurrentAlertLevel == 0)
                        return false;

                    mCurrentAlertLevel--;
                    if (mCurrentAlertLevel == 0)
                        return false;

                    // Only the minimum number of worker threads matters; the completion-port
                    // minimum is discarded.
                    System.Threading.ThreadPool.GetMinThreads(
                        out int minWorkers,
                        out _);

                    // The level is still above zero, but the pool now has fewer threads than its
                    // configured minimum, so the level is cleared completely.
                    if (latestSample.ThreadsCount < minWorkers)
                    {
                        // min threads were released. Reset alarm level
                        mCurrentAlertLevel = 0;
                    }

                    return false;
                }

                // Example: the previous sample had 40 queued and the completed counter rose by 25
                // since then. Because 25 < 40, there is trouble and the level rises. A rise of 40
                // or more would lower the level instead.
                long completedWorkItemsSincePreviousSample =
                    latestSample.CompletedWorkItems - previousSample.CompletedWorkItems;

                // if we're have completed fewer work items than when we last measured the queue
                bool thereIsTrouble = completedWorkItemsSincePreviousSample < previousSample.QueuedWorkItems;

                if (!thereIsTrouble)
                {
                    // There's still work in the queue, but it is being consumed.
                    // Lowering the alarm level
                    if (mCurrentAlertLevel > 0)
                        mCurrentAlertLevel--;

                    return false;
                }

                mCurrentAlertLevel++;
                if (mCurrentAlertLevel > mMaxAlertLevel)
                    mCurrentAlertLevel = mMaxAlertLevel;

                // Logged on every troubled sample, including repeats at the capped maximum.
                LogNewAlertLevel(
                    mCurrentAlertLevel,
                    mMaxAlertLevel,
                    previousSample.UtcNow,
                    completedWorkItemsSincePreviousSample,
                    previousSample.QueuedWorkItems,
                    latestSample.ThreadsCount,
                    mSamples);

                return mCurrentAlertLevel == mMaxAlertLevel;
            }

            /// <summary>
            /// Writes one summary line, then every kept sample from newest to oldest. Each is
            /// labelled T plus its list index, so T0 is the oldest retained sample.
            /// </summary>
            static void LogNewAlertLevel(
                int currentAlertLevel,
                int maxAlertLevel,
                DateTime previousSampleDateTime,
                long completedWorkItemsSincePreviousSample,
                long queueLengthAtPreviousSample,
                int threadsCount,
                List<Sample> samples)
            {
                mLog.WarnFormat(
                    "Alert level {0}/{1} reached! Completed work items since {2:HH:mm:ss}: {3}, Queue length at {2:HH:mm:ss}: {4}, Threads count: {5}",
                    currentAlertLevel,
                    maxAlertLevel,
                    previousSampleDateTime,
                    completedWorkItemsSincePreviousSample,
                    queueLengthAtPreviousSample,
                    threadsCount);

                for (int i = samples.Count - 1; i >= 0; i--)
                {
                    Sample sample = samples[i];
                    mLog.WarnFormat(
                        "T{0} ({1:HH:mm:ss}) - Completed work items: {2}, Queued work items: {3}, Threads count: {4}",
                        i,
                        sample.UtcNow,
                        sample.CompletedWorkItems,
                        sample.QueuedWorkItems,
                        sample.ThreadsCount);
                }
            }

            /// <summary>
            /// Carries state between calls and is not reset when AddSample clears the history after
            /// a counter wrap.
            /// </summary>
            private int mCurrentAlertLevel;
            readonly int mMaxAlertLevel;
            readonly int mMinSamplesToConsider;
            readonly int mMaxSamplesToKeep;
            List<Sample> mSamples;
        }

        /// <summary>
        /// Read and written only under mLock, through Stopped and Stop.
        /// </summary>
        bool mbStopped;

        PrintServerStats mPrintServerStats = new PrintServerStats();
        readonly object mLock = new object();

        static readonly ILog mLog = LogManager.GetLogger("AlertWatchdog");

        const string STR_THREAD_NAME = "AlertWatchdogAboutProblems";
        const string STR_WATCHDOG_STARTED = "Watchdog: thread to alert about problems started";
        const string STR_WATCHDOG_FINISHED = "Watchdog: thread to alert about problems finished";
        const string STR_DOTNETTHREADPOOL_WARNING =
            "The dotnet ThreadPool has {0} enqueued items and {1} running threads";
        const string STR_THREADS_STUCK = "There are {0} threads stuck for more than {1} seconds.";
        const string STR_ALL_THREADS_BUSY = "All threads were busy more than {0} seconds!";
        const string STR_TEMPLATE_BUSY_THREADS_WARN =
            "The server cannot process more work. {0:P} of the threads are blocked with the same " +
            "request for more than {1} seconds. There are still more than {2} pending request and " +
            "only {3} of the {4} threads are free.";
        const string STR_LOW_LEVEL_THRESHOLD = "Low level threshold: {0:P} threads.";
        const string STR_ANOMALY_TEMPLATE =
            "The server is under heavy load: {0} works enqueued, {1} running threads ({2} of them free).";
        const string STR_ANOMALY_THRESHOLD =
            "High load threshold: {0}, max load allowed per thread: {1}";

        /// <summary>
        /// Polling interval in seconds, busy-fraction threshold (80%), absolute queue threshold,
        /// and queued items allowed per running thread.
        /// </summary>
        const int SLEEP_SECONDS_EACH_ITERATION = 5;
        const double LOW_LEVEL_THRESHOLD = 0.8;
        const int HIGH_LOAD_THRESHOLD = 500;
        const int HIGH_LOAD_THRESHOLD_PER_THREAD = 2;
    }
}
