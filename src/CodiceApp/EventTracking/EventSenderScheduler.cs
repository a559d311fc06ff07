/*
 * Runs event uploads on a background thread at a fixed interval and coordinates shutdown with that
 * thread. Launch starts a thread that first sends every pending events file. It then loops: it
 * waits on mLock for up to mInterval ms and sends the current process's file with retries. Either
 * end method sets mIsFinished and pulses mLock, which wakes the waiting thread early.
 * EndAndSendEvents does the final send itself on the calling thread, while EndAndSendEventsAsync
 * sets mIsLastSendNeeded so the loop thread does it. Both flags are read and written only under
 * mLock. Each send is wrapped so that exceptions are logged instead of ending the thread.
 */
using System.Threading;

using Codice.LogWrapper;

namespace CodiceApp.EventTracking
{
    public class EventSenderScheduler
    {
        /// <summary>
        /// intervalMs is the wait between sends in milliseconds and goes directly to Monitor.Wait.
        /// </summary>
        public EventSenderScheduler(
            EventSender.IRestApi restApi,
            string eventStoragePath,
            int intervalMs)
        {
            mEventSenderRestApi = restApi;
            mEventStoragePath = eventStoragePath;
            mInterval = intervalMs;
        }

        public void Launch()
        {
            mLog.Debug("Launch");

            Thread thread = new Thread(() => TaskLoopThread());
            // As a background thread it does not keep the process alive at exit.
            thread.IsBackground = true;
            thread.Name = ThreadName;
            thread.Start();
        }

        public void EndAndSendEvents()
        {
            mLog.Debug("EndAndSendEvents");

            // Marking finished first makes the woken loop thread return without sending, because
            // mIsLastSendNeeded stays false. The final send then runs here with a single open
            // attempt.
            SetAsFinished();
            SendEventsWithoutRetries(
                mEventSenderRestApi, mEventStoragePath);
        }

        public void EndAndSendEventsAsync()
        {
            mLog.Debug("EndAndSendEventsAsync");
            // Only flags the state. The send itself happens on the loop thread after it wakes, so
            // nothing is sent if Launch was never called.
            SetAsFinishedWithLastSendNeeded();
        }

        void TaskLoopThread()
        {
            // The first pass covers every file that matches the events pattern, including files
            // named after other process ids, before the loop sends only the current process's
            // file.
            SendAllEventsWithRetries(
                mEventSenderRestApi, mEventStoragePath);

            while (!IsFinished())
            {
                SleepUntilNextWorkload();

                bool bIsFinished;
                // Both flags are read under one lock, so the finished state and the last-send
                // request are seen together.
                bool bIsSendNeeded = IsSendNeeded(out bIsFinished);

                if (bIsFinished)
                {
                    // Finished without a last-send request means EndAndSendEvents was used and its
                    // caller does the final send, so the loop thread just exits.
                    if (!bIsSendNeeded)
                        return;

                    SendEventsWithoutRetries(
                        mEventSenderRestApi, mEventStoragePath);
                    return;
                }

                SendEventsWithRetries(
                    mEventSenderRestApi, mEventStoragePath);
            }
        }

        /// <summary>
        /// Each wrapper catches every exception, because one escaping TaskLoopThread would end the
        /// sending thread.
        /// </summary>
        static void SendAllEventsWithRetries(
            EventSender.IRestApi restApi,
            string eventStoragePath)
        {
            try
            {
                mLog.Debug("Going to send all pending events");
                EventSender.SendAllEventsWithRetries(restApi, eventStoragePath);
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat("Error sending all pending events: {0}", ex.Message);
                mLog.DebugFormat("Stacktrace: {0}", ex.StackTrace);
            }
        }

        static void SendEventsWithRetries(
            EventSender.IRestApi restApi,
            string eventStoragePath)
        {
            try
            {
                mLog.Debug("Going to send events");
                EventSender.SendEventsWithRetries(restApi, eventStoragePath);
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat("Error sending events: {0}", ex.Message);
                mLog.DebugFormat("Stacktrace: {0}", ex.StackTrace);
            }
        }

        static void SendEventsWithoutRetries(
            EventSender.IRestApi restApi,
            string eventStoragePath)
        {
            try
            {
                mLog.Debug("Going to send events (no retries)");
                EventSender.SendEventsWithoutRetries(restApi, eventStoragePath);
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat("Error sending events (no retries): {0}", ex.Message);
                mLog.DebugFormat("Stacktrace: {0}", ex.StackTrace);
            }
        }

        void SleepUntilNextWorkload()
        {
            lock (mLock)
            {
                // Monitor.Wait releases mLock while waiting. It returns after mInterval ms or when
                // SetAsFinished or SetAsFinishedWithLastSendNeeded pulses the lock.
                Monitor.Wait(mLock, mInterval);
            }
        }

        void SetAsFinished()
        {
            lock (mLock)
            {
                mIsFinished = true;
                Monitor.Pulse(mLock);
            }
        }

        void SetAsFinishedWithLastSendNeeded()
        {
            lock (mLock)
            {
                mIsFinished = true;
                mIsLastSendNeeded = true;
                Monitor.Pulse(mLock);
            }
        }

        bool IsFinished()
        {
            lock (mLock)
            {
                return mIsFinished;
            }
        }

        bool IsSendNeeded(out bool isFinished)
        {
            lock (mLock)
            {
                isFinished = mIsFinished;

                // While the scheduler is running, a send is always needed. Once it is finished,
                // only a requested last send counts.
                if(!isFinished)
                    return true;

                return mIsLastSendNeeded;
            }
        }

        bool mIsFinished;
        bool mIsLastSendNeeded;

        readonly int mInterval;

        readonly string mEventStoragePath;
        readonly EventSender.IRestApi mEventSenderRestApi;

        const string ThreadName = "Plastic SCM Event Sender Scheduler thread";

        static readonly ILog mLog = LogManager.GetLogger("EventSenderScheduler");

        readonly object mLock = new object();
    }
}
