/*
 * Measures how long overlapping calls take, with every member sharing one lock. Enter stamps a
 * call with Environment.TickCount and returns a sequential id. Exit with that id adds the call's
 * own duration to a summed (lineal) total. A busy period runs from an Enter while no call is open
 * to the Exit that leaves none open. Its wall time and its peak concurrency are then added to
 * running totals and may be logged.
 */
using Codice.LogWrapper;
using System;
using System.Collections.Generic;

namespace Codice.CM.Server
{
    public class ConcurrentTimer
    {
        public ConcurrentTimer(string name, ILog log, int logInterval) : this(name, log)
        {
            mLogInterval = logInterval;
        }

        public ConcurrentTimer(string name, ILog log) : this()
        {
            mName = name;
            mLog = log;
        }

        public ConcurrentTimer()
        {
            mLock = new object();
            mTimersCache = new Dictionary<int, int>();

            mThreadCount = 0;
            mThreadMax = 0;
            mTimeTotal = 0;
            mSequenceIndex = 0;

            mThreadTotalCount = 0;
        }

        /// <summary>
        /// Ids come from a counter that also counts every Enter ever made, and LogResult reports
        /// that counter as the call count.
        /// </summary>
        public int Enter()
        {
            int initialTS;
            int id;

            lock (mLock)
            {
                initialTS = Environment.TickCount;
                if (mThreadCount == 0)
                    mInitialTimestamp = initialTS;

                mThreadCount++;
                if (mThreadMax < mThreadCount)
                    mThreadMax = mThreadCount;

                id = mSequenceIndex++;
                mTimersCache[id] = initialTS;
            }

            return id;
        }

        public void Exit(int id)
        {
            lock (mLock)
            {
                int timeStamp = Environment.TickCount;

                mThreadCount--;

                if (mTimersCache.ContainsKey(id))
                {
                    mTimeLinealTotal += timeStamp - mTimersCache[id];
                    mTimersCache.Remove(id);
                }

                // Example: A enters at 1000, B at 1010, B exits at 1030 and A at 1050. The lineal
                // total grows by 20+50=70, the parallel total by 50 and the thread total by the
                // peak of 2.
                if (mThreadCount == 0)
                {
                    mTimeCurrent = timeStamp - mInitialTimestamp;
                    mTimeTotal += mTimeCurrent;
                    mThreadTotalCount += mThreadMax;

                    LogResult();

                    mThreadMax = 0;
                    mInitialTimestamp = 0;
                }
            }
        }

        void LogResult()
        {
            if (mLog == null)
                return;

            // Logs only when the Enter count is a multiple of the interval, so with the default of
            // 1 every busy period is logged.
            if (mSequenceIndex % mLogInterval != 0)
                return;

            mLog.InfoFormat("{0};Total Parallel Time: {1} ms;Total Lineal Time: {2} ms;Total Threads: {3};Calls Count: {4};Memory: {5}MB",
                mName, mTimeTotal, mTimeLinealTotal, mThreadTotalCount, mSequenceIndex, GetCurrentMemory());
        }

        public static int GetCurrentMemory()
        {
            // Reads the GC's byte count without forcing a collection, then divides by 1048576 and
            // truncates, so 3,500,000 bytes reports 3.
            return (int)(GC.GetTotalMemory(false) / MEGA_BYTE);
        }

        string mName = string.Empty;
        int mLogInterval = LOG_INTERVAL;

        object mLock;

        int mThreadCount;
        int mThreadMax;
        int mThreadTotalCount;

        int mInitialTimestamp;
        int mTimeTotal;
        int mTimeLinealTotal;
        int mTimeCurrent;

        int mSequenceIndex;

        ILog mLog;

        Dictionary<int, int> mTimersCache;

        const int LOG_INTERVAL = 1;
        const int MEGA_BYTE = 1048576;
    }
}
