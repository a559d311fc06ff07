/*
 * Runs registered background activities on one long-running task that checks about once a second
 * which are due. The single instance, reached through Get, registers a server stats activity every
 * 600000 ms (10 minutes) when constructed. Start launches the loop and StopAsync cancels it and
 * waits; both are serialized by a one-slot semaphore and both do nothing under
 * ServerConf.UnitTesting. Registration methods and the loop share mActivityList under its lock,
 * while the loop works on a snapshot of the same ScheduledActivity objects. StopAsync clears the
 * list, so activities must be registered again before a later Start runs them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class ActivityScheduler
    {
        public static ActivityScheduler Get()
        {
            return mInstance;
        }

        public async Task StopAsync()
        {
            if (ServerConf.UnitTesting)
                return;

            await mLifecycleSemaphore.WaitAsync();

            try
            {
                // A Stop with no running task returns here, and in that case the list is not
                // cleared.
                if (mRunTask == null)
                {
                    mLog.Debug("Activity scheduler already stopped.");
                    return;
                }

                // Cancellation is seen between activities, before each one-second sleep and inside
                // any Execute that watches the token; an activity that ignores it keeps the await
                // below waiting until it returns.
                mCancellationTokenSource.Cancel();

                try
                {
                    await mRunTask;
                }
                catch (OperationCanceledException)
                {
                    // Nothing to do here, the run task was cancelled
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "ActivityScheduler thread threw an error when stopping: {0}{1}{2}",
                        ex.Message, Environment.NewLine, ex.StackTrace);
                }
                finally
                {
                    // Reset even when the loop failed, so a later Start builds a fresh token
                    // source and task.
                    mCancellationTokenSource.Dispose();
                    mCancellationTokenSource = null;
                    mRunTask = null;
                }

                lock (mActivityList)
                {
                    mActivityList.Clear();
                }

                mLog.DebugFormat("ActivitySheduler stopped");
            }
            finally
            {
                mLifecycleSemaphore.Release();
            }
        }

        public void RegisterActivity(
            IScheduledActivity activity,
            int frequency,
            string name)
        {
            lock (mActivityList)
            {
                ScheduledActivity newActivity = new ScheduledActivity();
                newActivity.Activity = activity;
                newActivity.ExecuteFrequency = frequency;
                newActivity.Name = name;
                mActivityList.Add(newActivity);
            }
        }

        /// <summary>
        /// Same as RegisterActivity, except the first run comes about two minutes after
        /// registration instead of one full frequency later.
        /// </summary>
        public void RegisterActivityStartExecuteNow(
            IScheduledActivity activity,
            int frequency,
            string name)
        {
            lock (mActivityList)
            {
                ScheduledActivity newActivity = new ScheduledActivity();
                newActivity.Activity = activity;
                newActivity.ExecuteFrequency = frequency;
                newActivity.Name = name;
                newActivity.ForceExecutionInNext2Minutes();
                mActivityList.Add(newActivity);
            }
        }

        /// <summary>
        /// Matches by reference and removes only the first registration of that activity.
        /// </summary>
        public void UnregisterActivity(IScheduledActivity activity)
        {
            lock (mActivityList)
            {
                for (int i = 0; i < mActivityList.Count; i++)
                {
                    if (mActivityList[i].Activity == activity)
                    {
                        mActivityList.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Matches the first registration by reference; the running loop sees the new frequency on
        /// its next pass because its snapshot holds the same object.
        /// </summary>
        internal void UpdateActivityFrequency(IScheduledActivity activity, int frequency)
        {
            lock (mActivityList)
            {
                for (int i = 0; i < mActivityList.Count; i++)
                {
                    if (mActivityList[i].Activity == activity)
                    {
                        mActivityList[i].ExecuteFrequency = frequency;
                        return;
                    }
                }
            }
        }

        internal void Start()
        {
            if (ServerConf.UnitTesting)
                return;

            mLifecycleSemaphore.Wait();

            try
            {
                if (mRunTask != null)
                {
                    mLog.Debug("Activity scheduler already started.");
                    return;
                }

                mCancellationTokenSource = new CancellationTokenSource();

                // LongRunning asks for a dedicated thread for a loop that blocks in Thread.Sleep;
                // the token here only stops the task if cancelled before it begins.
                mRunTask = Task.Factory.StartNew(
                    () => Run(mActivityList, mCancellationTokenSource.Token),
                    mCancellationTokenSource.Token,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Current);
            }
            finally
            {
                mLifecycleSemaphore.Release();
            }
        }

        private class ScheduledActivity
        {
            public IScheduledActivity Activity;
            public int ExecuteFrequency;
            public string Name;
            /// <summary>
            /// Set at creation, so a new activity first runs one full frequency after registration.
            /// </summary>
            public DateTime LastExecution = DateTime.Now;

            /// <summary>
            /// Elapsed time reaches the frequency exactly two minutes from now whatever the
            /// frequency: with 600000 ms, LastExecution becomes now minus 8 minutes.
            /// </summary>
            internal void ForceExecutionInNext2Minutes()
            {
                LastExecution = DateTime.Now.AddMilliseconds(-ExecuteFrequency).AddMinutes(2);
            }
        }

        private readonly static ILog mLog =
            LogManager.GetLogger("ActivityScheduler");

        private readonly static ActivityScheduler mInstance =
            new ActivityScheduler();

        private const int ONE_SECOND = 1000;

        private CancellationTokenSource mCancellationTokenSource;
        private Task mRunTask;

        private readonly List<ScheduledActivity> mActivityList = new List<ScheduledActivity>();
        private readonly SemaphoreSlim mLifecycleSemaphore = new SemaphoreSlim(1, 1);

        private ActivityScheduler()
        {
            RegisterActivity(
                new ServerStatsActivity(),
                600000,
                "Server Stats");
        }

        /// <summary>
        /// Takes the list and token as arguments; exceptions other than cancellation end the loop
        /// and surface when StopAsync awaits the task.
        /// </summary>
        private static void Run(
            List<ScheduledActivity> sharedActivityList,
            CancellationToken cancellationToken)
        {
            LoggerSetup.InitLogForActivitySchedulerThread();

            try
            {
                mLog.Debug("ActivityScheduler thread started");

                while (!cancellationToken.IsCancellationRequested)
                {
                    List<ScheduledActivity> activityListToExecute;

                    lock (sharedActivityList)
                    {
                        // Copied under the lock so activities run without holding it, letting
                        // registration calls proceed during long executions.
                        activityListToExecute = new List<ScheduledActivity>(sharedActivityList);
                    }

                    ExecuteTasks(activityListToExecute, cancellationToken);

                    if (cancellationToken.IsCancellationRequested)
                        return;

                    Thread.Sleep(ONE_SECOND);
                }

                mLog.Debug("ActivityScheduler thread finished");
            }
            catch (OperationCanceledException)
            {
                mLog.Debug("ActivityScheduler thread canceled");
            }
        }

        private static void ExecuteTasks(
            List<ScheduledActivity> activityListToExecute,
            CancellationToken cancellationToken)
        {
            foreach (ScheduledActivity scheduledActivity in activityListToExecute)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                try
                {
                    if ((DateTime.Now - scheduledActivity.LastExecution).TotalMilliseconds >= scheduledActivity.ExecuteFrequency)
                    {
                        int beginExecutionTime = Environment.TickCount;
                        scheduledActivity.Activity.Execute(cancellationToken);
                        mLog.DebugFormat(
                            "Run [{0}] {1} ms. (Runs every {2})",
                            scheduledActivity.Name,
                            Environment.TickCount - beginExecutionTime,
                            GetFrequency(scheduledActivity.ExecuteFrequency));

                        // Updated only when Execute returns normally; after an exception the
                        // activity stays due and is tried again on the next pass, about a second
                        // later.
                        scheduledActivity.LastExecution = DateTime.Now;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Nothing to do here, the execution was cancelled
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "ActivityScheduler thread catching an exception executing activity [{0}]. {1}{2}{3}",
                        scheduledActivity.Name, ex.Message, Environment.NewLine, ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Below one minute shows seconds, e.g. 30000 gives "30 sec"; otherwise minutes with up to
        /// two decimals, e.g. 90000 gives "1.5 min" in an invariant-style culture and 600000 gives
        /// "10 min".
        /// </summary>
        private static string GetFrequency(int ms)
        {
            if (ms < (ONE_SECOND * 60))
                return string.Format("{0} sec", ms / 1000.0);

            return string.Format("{0:0.##} min", ms / (ONE_SECOND * 60.0));
        }
    }
}
