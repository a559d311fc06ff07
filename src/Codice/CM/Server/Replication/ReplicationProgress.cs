/*
 * Tracks a progress counter against a total, with every read and write under one lock so progress
 * can be queried while replication advances on other threads.
 */
using Codice.CM.Data;

namespace Codice.CM.Server.Replication
{
    internal class ReplicationProgress : IOperationProgress
    {
        /// <summary>
        /// Setting the total also zeroes the count, whereas UpdateTotal changes only the total and
        /// keeps the progress made so far.
        /// </summary>
        public void SetTotal(long total)
        {
            lock (mLock)
            {
                mTotal = total;
                mCurrent = 0;
            }
        }

        public void Increment()
        {
            lock (mLock)
            {
                mCurrent++;
            }
        }

        public void Increment(long amount)
        {
            lock (mLock)
            {
                mCurrent += amount;
            }
        }

        public void SetProgress(long current)
        {
            lock (mLock)
            {
                mCurrent = current;
            }
        }

        /// <summary>
        /// Returns an integer percentage, and 100 when the total is 0. Example: current 30 and
        /// total 120 give 3000 / 120 = 25.
        /// </summary>
        public long GetProgress()
        {
            lock (mLock)
            {
                if (mTotal == 0)
                    return 100;

                return (int)(mCurrent * 100) / mTotal;
            }
        }

        public long GetCurrentRawValue()
        {
            lock (mLock)
            {
                return mCurrent;
            }
        }

        internal void UpdateTotal(long total)
        {
            lock (mLock)
            {
                mTotal = total;
            }
        }

        long mTotal;
        long mCurrent;

        object mLock = new object();
    }
}
