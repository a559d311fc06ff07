/*
 * Runs queued client requests on background threads; the thread count grows on demand and shrinks
 * when threads sit idle. EnqueueWork adds a work item, then either wakes an idle thread or asks
 * GetThreadsToCreate how many threads to start. Each WorkerThread loops on GetWork, runs the item,
 * and records itself as busy in ThreadsAttendingMethod so load checks can count long calls. The
 * queue object is the lock for the thread list and stop flag, and the monitor that idle threads
 * wait on. Get hands out one shared instance and Stop tears it down.
 */
namespace PlasticPipe.Server
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Codice.LogWrapper;

    using LogManager = Codice.LogWrapper.LogManager;

    public class WorkerThreadPool
    {
        /// <summary>
        /// What the pool needs from a connection: whether it is still open, so dead requests are
        /// dropped on dequeue, and an id for logging.
        /// </summary>
        internal interface IConnectionFromClient
        {
            bool IsAlive();
            long GetConnId();
        }

        public int GetMaxThreads()
        {
            return MaxThreads;
        }

        /// <summary>
        /// Read at the next thread-creation decision; lowering it does not stop threads already
        /// running.
        /// </summary>
        public void SetMaxThreads(int val)
        {
            MaxThreads = val;
            mLog.InfoFormat("ThreadPool MaxThreads = {0}", val);
        }

        public void SetMinThreads(int val)
        {
            MinThreads = val;
            mLog.InfoFormat("ThreadPool MinThreads = {0}", val);
        }

        /// <summary>
        /// Divides by the larger of threads created and MaxThreads, so a small pool does not look
        /// saturated: 6 busy threads, 10 created and MaxThreads 32 give 6/32 = 0.1875.
        /// </summary>
        public double GetPerUnitOfThreadsBusyMoreThanTheseSeconds(int sec)
        {
            int threadsBusy = mThreadsAttendingMethod.NumOfThreadsBusyMoreThanTheseSeconds(sec);

            int threadsCreated = Math.Max(mThreadsCreated.Count, MaxThreads);

            return ((double)threadsBusy) / threadsCreated;
        }

        public int NumOfThreadsBusyMoreThanTheseSeconds(int sec)
        {
            return mThreadsAttendingMethod.NumOfThreadsBusyMoreThanTheseSeconds(sec);
        }

        public List<int> AllThreadIdsBusyMoreThanTheseSeconds(int sec)
        {
            return mThreadsAttendingMethod.IdOfThreadsBusyMoreThanTheseSeconds(sec);
        }

        /// <summary>
        /// True while some worker thread is inside a method for this same connection object.
        /// </summary>
        internal bool IsConnectionRunningMethod(IConnectionFromClient conn)
        {
            return mThreadsAttendingMethod.FindByConn(conn) != null;
        }

        /// <summary>
        /// The free count stays raised for the whole wait, so EnqueueWork can tell whether an idle
        /// thread will pick up new work. The finally block lowers it on every exit. Returns null
        /// when the pool stops or when an idle timeout lets this thread retire.
        /// </summary>
        WorkItem GetWork()
        {
            Interlocked.Increment(ref mFreeThreads);

            try
            {
                lock (mEnqueuedWorkItems)
                {
                    while (true)
                    {
                        WorkItem work = null;

                        if (mEnqueuedWorkItems.Count > 0)
                            work = DequeueWork();

                        if (work != null)
                            return work;

                        // Waits up to ThreadWaitTime for a pulse; the lock is released during the
                        // wait, so EnqueueWork can add items.
                        if (!Monitor.Wait(mEnqueuedWorkItems, ThreadWaitTime))
                        {
                            // Timed out with nothing to do: the thread retires unless the pool is
                            // down to MinThreads, in which case it goes back to waiting.
                            if (ReleaseThread(Thread.CurrentThread))
                                break;

                            continue;
                        }

                        // Monitor was signaled - a request was enqueued or pool was stopped

                        if (!mbStopped)
                            continue;

                        mLog.DebugFormat("Thread pool stopped. Thread leaving");

                        return null;
                    }

                    return null;
                }
            }
            finally
            {
                Interlocked.Decrement(ref mFreeThreads);
            }
        }

        /// <summary>
        /// Runs with the queue lock held, since EnqueueWork is its caller. Each thread is added to
        /// mThreadsCreated only after Start succeeds. If a start throws, the method reports success
        /// only when an earlier thread in the same batch started.
        /// </summary>
        bool StartPoolThread()
        {
            int initialThreadsToCreate = GetThreadsToCreate(
              mThreadsCreated.Count, MaxThreads, mThreadsAttendingMethod, mEnqueuedWorkItems);

            if (initialThreadsToCreate == 0)
                return false;

            for (int i = 0; i < initialThreadsToCreate; i++)
            {
                WorkerThread pooler = new WorkerThread(this, mThreadsAttendingMethod);
                Thread thread = new Thread(pooler.Run);

                try
                {
                    thread.IsBackground = true;
                    mLog.DebugFormat("Creating a new thread. Count: {0}. ThId: {1}", mThreadsCreated.Count, thread.ManagedThreadId);
                    thread.Start();
                    mThreadsCreated.Add(thread);
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat("Failing to create a new thread. Count: {0}. ThId: {1}. Error:{2}", mThreadsCreated.Count, thread.ManagedThreadId, e.Message);
                    return (i > 0);
                }
            }
            return true;
        }

        /// <summary>
        /// Below MaxThreads it adds one thread. Otherwise it never lets the total pass ten times
        /// MaxThreads, and adds more only when the queue looks stuck. Example with MaxThreads 16
        /// and 16 running: the cap is 160, leaving room for 144, and 80 or more queued requests
        /// give min(16, 144) = 16 new threads.
        /// </summary>
        static int GetThreadsToCreate(
            int runningThreadsCount, int maxThreadsAllowed,
            ThreadsAttendingMethod activeThreads,
            Queue<WorkItem> enqueuedRequests)
        {
            if (runningThreadsCount < maxThreadsAllowed)
                return 1;

            int maxRunningThreadsAllowed = maxThreadsAllowed * 10;

            if (maxThreadsAllowed > 0 && runningThreadsCount >= maxRunningThreadsAllowed)
            {
                mLog.WarnFormat(
                    "Max number of threads created reached! " +
                    "We only allow 10 times the MaxThreads. Current: {0}. Max: {1}." +
                    "Will not create more threads",
                    runningThreadsCount, maxThreadsAllowed);

                return 0;
            }

            int maxThreadsAllowedToCreate = maxRunningThreadsAllowed - runningThreadsCount;

            int enqueued = enqueuedRequests.Count;

            // Heavy backlog: five or more queued requests per running thread doubles the thread
            // count, limited by the room left under the cap.
            if (enqueued >= 5 * runningThreadsCount)
            {
                int threadsToCreate = Math.Min(runningThreadsCount, maxThreadsAllowedToCreate);

                mLog.WarnFormat(
                    "The amount of requests is much bigger than the amount of running threads " +
                    "({0} / {1}). Spawning {2} new. Something must be going wrong.",
                    enqueued, runningThreadsCount, threadsToCreate);

                return threadsToCreate;
            }

            // Peek has an item because the only caller enqueues before asking. EnqueueTime is UTC,
            // so it is compared with UtcNow; the age of the oldest request drives the checks that
            // follow.
            TimeSpan waitingTime = DateTime.UtcNow - enqueuedRequests.Peek().EnqueueTime;

            if (waitingTime.TotalSeconds > 5)
            {
                // A single waiting request gets one thread; otherwise half the queue is added,
                // e.g. 9 queued gives 4, capped by MaxThreads and the room left.
                int threadsToCreate = enqueued == 1 ?
                    1 : Math.Min(Math.Min(enqueued / 2, maxThreadsAllowed), maxThreadsAllowedToCreate);

                mLog.WarnFormat(
                    "The requests are waiting for too long: {0}ms (Queue size {1} - Running threads {2}). " +
                    "Spawning {3} new. Something must be going wrong.",
                    waitingTime.TotalMilliseconds, enqueued, runningThreadsCount, threadsToCreate);

                return threadsToCreate;
            }

            // Fraction of running threads that have been inside one method for over 5 seconds;
            // e.g. 12 of 16 gives 0.75, enough to take the next branch.
            double threadsBusy = (double)activeThreads.NumOfThreadsBusyMoreThanTheseSeconds(5)
                                 / (double)runningThreadsCount;

            if (threadsBusy >= 0.75)
            {
                int threadsToCreate = Math.Min(Math.Min(enqueued, maxThreadsAllowed), maxThreadsAllowedToCreate);
                mLog.WarnFormat(
                    "{0:P} threads are busy attending methods. Spawning {1} new. Something must be going wrong.",
                    threadsBusy, threadsToCreate);

                return threadsToCreate;
            }

            // The oldest request has waited under a second and no other check fired, so no thread
            // is added; a wait between 1 and 5 seconds adds one.
            if (waitingTime.TotalSeconds < 1)
                return 0;

            mLog.WarnFormat(
                "The requests are starting to wait too much ({0}ms)." +
                "Spawning 1 new. Something must be going wrong.",
                waitingTime.TotalMilliseconds);

            return 1;
        }

        /// <summary>
        /// Skips items whose connection is no longer alive and returns the first live one, or null
        /// when the queue runs out first. The caller holds the queue lock.
        /// </summary>
        WorkItem DequeueWork()
        {
            WorkItem work;

            do
            {
                work = mEnqueuedWorkItems.Dequeue();

                if (!work.Conn.IsAlive())
                {
                    // Each dropped item's connection is finished through
                    // ConnectionFromClientList.IConnection, so queued connections are expected to
                    // implement that interface too.
                    mChannelLog.DebugFormat(
                        "Request dequed in {0} but conn was closed, cancelling. Queued {1}. conn {2,4}", 
                        DateTime.UtcNow - work.EnqueueTime , mEnqueuedWorkItems.Count, work.Conn.GetConnId());
                    (work.Conn as ConnectionFromClientList.IConnection).FinishConn();
                    work = null;
                }
            }
            while (work == null && mEnqueuedWorkItems.Count > 0);

            if (work == null && mEnqueuedWorkItems.Count == 0)
            {
                mLog.Debug("Request queue is empty");
                return null;
            }

            mLog.DebugFormat(
                "Request dequeued. It was waiting for {0}. Queued requests: {1}. ThId: {2}. conn {3,4}",
                DateTime.UtcNow - work.EnqueueTime, mEnqueuedWorkItems.Count,
                Thread.CurrentThread.ManagedThreadId, work.Conn.GetConnId());

            return work;
        }

        /// <summary>
        /// Runs under the queue lock. While the pool is running it keeps at least MinThreads
        /// threads: with MinThreads 8 and 8 threads, an idle timeout returns false and the thread
        /// keeps waiting. Once the pool is stopped, any thread may leave.
        /// </summary>
        bool ReleaseThread(Thread t)
        {
            if (!mbStopped && mThreadsCreated.Count <= MinThreads)
                return false;

            mThreadsCreated.Remove(t);

            mLog.DebugFormat("Thread leaving. {0} still running", mThreadsCreated.Count);

            return true;
        }

        /// <summary>
        /// -1 marks an unset limit; the defaults scale with cores, e.g. 8 processors give
        /// MaxThreads 32 and MinThreads 8.
        /// </summary>
        void InitThreadRange()
        {
            if (MaxThreads == -1)
                SetMaxThreads(Environment.ProcessorCount * 4);

            if (MinThreads == -1)
                SetMinThreads(Environment.ProcessorCount);
        }

        class WorkItem
        {
            internal readonly DateTime EnqueueTime = DateTime.UtcNow;
            internal ThreadStart Method;
            internal IConnectionFromClient Conn;
        }

        /// <summary>
        /// Tracks which threads are inside a work item and since when, guarded by its own list
        /// lock, separate from the queue lock. Started and the busy checks both use local time, so
        /// their differences are consistent.
        /// </summary>
        class ThreadsAttendingMethod
        {
            internal void Add(WorkItem workItem)
            {
                lock (mList)
                {
                    mList.Add(new ThreadAttendingMethod()
                    {
                        Work = workItem,
                        RunningThread = Thread.CurrentThread
                    });
                }
            }

            /// <summary>
            /// Removes the most recent entry for the calling thread, which relies on Add and Remove
            /// running on the same thread, as WorkerThread.Run does.
            /// </summary>
            internal void Remove()
            {
                int thId = Thread.CurrentThread.ManagedThreadId;

                lock (mList)
                {
                    for (int i = mList.Count - 1; i >= 0; i--)
                    {
                        if (mList[i].RunningThread.ManagedThreadId != thId)
                            continue;

                        mList.RemoveAt(i);
                        return;
                    }
                }
            }

            /// <summary>
            /// Counts only entries strictly older than the limit; one exactly at the limit is not
            /// busy.
            /// </summary>
            internal int NumOfThreadsBusyMoreThanTheseSeconds(int seconds)
            {
                lock (mList)
                {
                    if (mList.Count == 0)
                        return 0;

                    DateTime now = DateTime.Now;
                    int totalBusy = 0;

                    foreach (ThreadAttendingMethod th in mList)
                    {
                        if ((now - th.Started).TotalSeconds <= seconds)
                            continue;

                        totalBusy++;
                    }

                    return totalBusy;
                }
            }

            internal List<int> IdOfThreadsBusyMoreThanTheseSeconds(int seconds)
            {
                List<int> busyThreads = new List<int>();

                lock (mList)
                {
                    if (mList.Count == 0)
                        return busyThreads;

                    DateTime now = DateTime.Now;

                    foreach (ThreadAttendingMethod th in mList)
                    {
                        if ((now - th.Started).TotalSeconds <= seconds)
                            continue;

                        busyThreads.Add(th.RunningThread.ManagedThreadId);
                    }
                }

                return busyThreads;
            }

            internal ThreadAttendingMethod FindByConn(IConnectionFromClient conn)
            {
                lock (mList)
                {
                    foreach (ThreadAttendingMethod thAM in mList)
                    {
                        if (thAM.Work.Conn != conn)
                            continue;

                        return thAM;
                    }

                    return null;
                }
            }

            List<ThreadAttendingMethod> mList = new List<ThreadAttendingMethod>();

            internal class ThreadAttendingMethod
            {
                internal readonly DateTime Started = DateTime.Now;
                internal WorkItem Work;
                internal Thread RunningThread;
            }
        }

        class WorkerThread
        {
            internal WorkerThread(
                WorkerThreadPool pool,
                ThreadsAttendingMethod threadsAttendingMethod)
            {
                mPool = pool;
                mThreadsAttendingMethod = threadsAttendingMethod;
                mIni = Environment.TickCount;
            }

            /// <summary>
            /// Exceptions from a work item are logged and swallowed so the thread keeps serving. A
            /// null from GetWork ends the thread, and an interrupt from Free ends it quietly.
            /// </summary>
            internal void Run()
            {
                try
                {
                    LogInit.InitLogForWorkerThread();
                    mWorkerThreadLog.DebugFormat(
                        "WorkerThread.Run: Started. Took {0} ms. ThId: {1}",
                        Environment.TickCount - mIni, Thread.CurrentThread.ManagedThreadId);
                    while (true)
                    {
                        LogInit.InitLogForWorkerThread();
                        mWorkerThreadLog.DebugFormat(
                            "WorkerThread.Run: Going to GetWork. ThId: {0}",
                            Thread.CurrentThread.ManagedThreadId);
                        int ini = Environment.TickCount;
                        WorkItem work = mPool.GetWork();

                        if (work == null)
                            return;

                        mWorkerThreadLog.DebugFormat(
                            "WorkerThread.Run: Work retrieved. ThId: {0}. {1} ms. conn {2,4}",
                            Thread.CurrentThread.ManagedThreadId, 
                            Environment.TickCount - ini, work.Conn.GetConnId());

                        // Registered before invoking and removed in the finally block, so the busy
                        // list stays accurate even when the method throws.
                        mThreadsAttendingMethod.Add(work);

                        try
                        {
                            work.Method.Invoke();
                        }
                        catch (Exception e)
                        {
                            mWorkerThreadLog.ErrorFormat("WorkerThread.Run: {0} {1}", e.GetType(), e.Message);
                            mWorkerThreadLog.Debug(e.StackTrace);
                        }
                        finally
                        {
                            mThreadsAttendingMethod.Remove();
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                }
            }

            static readonly ILog mWorkerThreadLog = LogManager.GetLogger("WorkerThread");

            readonly int mIni;
            readonly WorkerThreadPool mPool;
            readonly ThreadsAttendingMethod mThreadsAttendingMethod;
        }

        /// <summary>
        /// Lazily creates the shared pool under the global lock; after Stop has cleared it, the
        /// next call builds a fresh pool.
        /// </summary>
        public static WorkerThreadPool Get()
        {
            lock (mGlobalLock)
            {
                if (mSharedPool == null)
                {
                    mSharedPool = new WorkerThreadPool();
                }
            }

            return mSharedPool;
        }

        public static void Stop()
        {
            lock (mGlobalLock)
            {
                if (mSharedPool == null)
                    return;

                mSharedPool.Free();
            }
        }

        public string GetStatus()
        {
            lock (mEnqueuedWorkItems)
            {
                return string.Format(
                    "{0} requests enqueued. {1} worker threads ({2} free)",
                    mEnqueuedWorkItems.Count, mThreadsCreated.Count, mFreeThreads);
            }
        }

        public void GetStatus(
            out int enqueuedWorkItemsCount,
            out int runningThreadsCount,
            out int freeThreads)
        {
            lock (mEnqueuedWorkItems)
            {
                enqueuedWorkItemsCount = mEnqueuedWorkItems.Count;
                runningThreadsCount = mThreadsCreated.Count;
                freeThreads = mFreeThreads;
            }
        }

        /// <summary>
        /// Marks the pool stopped and drops queued work under the queue lock. PulseAll then wakes
        /// every waiting thread, so GetWork sees the flag and returns null. Threads are joined
        /// outside that lock because each must reacquire it to leave GetWork; a thread still
        /// running after 100 ms is interrupted.
        /// </summary>
        internal void Free()
        {
            lock (mGlobalLock)
            {
                List<Thread> threads;

                lock (mEnqueuedWorkItems)
                {
                    mbStopped = true;
                    mEnqueuedWorkItems.Clear();
                    threads = new List<Thread>(mThreadsCreated);

                    Monitor.PulseAll(mEnqueuedWorkItems);

                    mThreadsCreated.Clear();
                }

                mLog.DebugFormat("WorkerThreadPool finishing. Finishing {0} threads", threads.Count);

                foreach (Thread t in threads)
                {
                    if (!t.Join(100))
                        t.Interrupt();
                }

                mLog.DebugFormat("WorkerThreadPool. {0} threads finished", threads.Count);

                if (this == mSharedPool)
                    mSharedPool = null;
            }
        }

        /// <summary>
        /// Throws once the pool is stopped. When free threads are at least as many as queued items,
        /// one waiter is pulsed; otherwise a thread may be started, e.g. 2 free threads and 3
        /// queued items.
        /// </summary>
        internal void EnqueueWork(
            IConnectionFromClient conn,
            ThreadStart threadStart)
        {
            lock (mEnqueuedWorkItems)
            {
                if (mbStopped)
                    throw new Exception("Server channel stopped");

                WorkItem wi = new WorkItem();
                wi.Method = threadStart;
                wi.Conn = conn;

                mEnqueuedWorkItems.Enqueue(wi);

                mLog.DebugFormat(
                    "Enqueued new work. Enqueued: {0} Worker threads: {1} ({2} free). conn {3,4}",
                    mEnqueuedWorkItems.Count, mThreadsCreated.Count, mFreeThreads, conn.GetConnId());

                if (mEnqueuedWorkItems.Count <= mFreeThreads)
                {
                    mLog.DebugFormat(
                        "There are {0} free threads - not starting a new one. Enqueued: {1}. conn {2,4}",
                        mFreeThreads, mEnqueuedWorkItems.Count, conn.GetConnId());

                    Monitor.Pulse(mEnqueuedWorkItems);
                    return;
                }

                if (StartPoolThread())
                    return;

                mLog.DebugFormat(
                    "Max threads have been reached. No new thread is created. Waiting for a free thread. conn {0,4}", conn.GetConnId());
            }
        }

        /// <summary>
        /// Stays -1 until the constructor applies defaults through InitThreadRange.
        /// </summary>
        int MaxThreads = -1;
        int MinThreads = -1;

        readonly ThreadsAttendingMethod mThreadsAttendingMethod = new ThreadsAttendingMethod();
        readonly Queue<WorkItem> mEnqueuedWorkItems = new Queue<WorkItem>();
        readonly List<Thread> mThreadsCreated = new List<Thread>();

        WorkerThreadPool()
        {
            InitThreadRange();
        }

        /// <summary>
        /// Milliseconds an idle thread waits for work before trying to retire.
        /// </summary>
        const int ThreadWaitTime = 60000;

        /// <summary>
        /// Threads currently inside GetWork; changed with Interlocked and read under the queue lock
        /// for status.
        /// </summary>
        int mFreeThreads;
        /// <summary>
        /// Set only by Free, and never cleared, so a stopped pool refuses all new work.
        /// </summary>
        bool mbStopped;

        static WorkerThreadPool mSharedPool;

        static readonly ILog mLog = LogManager.GetLogger("WorkerThreadPool");
        static readonly ILog mChannelLog = LogManager.GetLogger("Channel");
        static object mGlobalLock = new object();
    }
}
