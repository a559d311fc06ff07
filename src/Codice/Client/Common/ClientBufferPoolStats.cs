/*
 * Periodically writes a buffer pool's configuration and statistics lines to the "BufferPool" debug
 * log. Start creates a threading timer that passes the pool as callback state, so PrintStats runs
 * on a thread-pool thread at each interval until Stop disposes the timer, which is the only state
 * an instance holds.
 */
using System;
using System.Threading;

using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.Client.Common
{
    public class ClientBufferPoolStats
    {
        public static ClientBufferPoolStats Start(
            int intervalMinutes, FlexibleBufferPool bufferPool)
        {
            // Intervals of zero or less fall back to 30 minutes; e.g. 5 gives 5 * 60 * 1000 =
            // 300000 ms, used as both due time and period, so nothing prints until one full
            // interval has passed.
            int statsFrequencyMillis =
                GetStatsFrequencyInMinutes(intervalMinutes) * 60 * 1000;

            return new ClientBufferPoolStats(
                new Timer(
                    PrintStats,
                    bufferPool,
                    statsFrequencyMillis,
                    statsFrequencyMillis));
        }

        public void Stop()
        {
            mStatsTimer.Dispose();
        }

        ClientBufferPoolStats(Timer timer)
        {
            mStatsTimer = timer;
        }

        static int GetStatsFrequencyInMinutes(int statsFrequencyInMinutes)
        {
            if (statsFrequencyInMinutes > 0)
                return statsFrequencyInMinutes;

            return DEFAULT_STATS_FREQUENCY_IN_MINUTES;
        }

        /// <summary>
        /// Any failure is logged rather than rethrown, because an unhandled exception on a
        /// thread-pool callback would end the process.
        /// </summary>
        static void PrintStats(object state)
        {
            FlexibleBufferPool bufferPool = (FlexibleBufferPool)state;

            try
            {
                foreach (string confLine in bufferPool.GetConfig())
                {
                    mLog.Debug(confLine);
                }

                foreach (string statLine in bufferPool.GetStats())
                {
                    mLog.Debug(statLine);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Buffer pool stats cannot be printed. Error:{0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        const int DEFAULT_STATS_FREQUENCY_IN_MINUTES = 30;

        static readonly ILog mLog = LogManager.GetLogger("BufferPool");
        readonly Timer mStatsTimer;
    }
}
