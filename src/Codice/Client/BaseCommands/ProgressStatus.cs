/*
 * Holds the progress of an operation that worker threads update and a reader polls, with every
 * field guarded by one lock. Workers set the total, count finished units and set a message. A
 * reader takes a ProgressInfo snapshot, or refreshes an existing one only when any of the three
 * values changed. Cancellation goes through the public CancelToken field, which callers can also
 * reach without the lock.
 */
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class ProgressStatus
    {
        public void SetTotalWork(int total)
        {
            lock (mSyncLock)
            {
                mTotalWork = total;
            }
        }

        public void IncremetWorkDone()
        {
            lock (mSyncLock)
            {
                mWorkDone++;
            }
        }

        public void SetStatusMessage(string message)
        {
            lock (mSyncLock)
            {
                mMessage = message;
            }
        }

        public void IncremetWorkDoneWithMessage(string message)
        {
            lock (mSyncLock)
            {
                mWorkDone++;
                mMessage = message;
            }
        }

        /// <summary>
        /// Sets done equal to total so the rate reads 1. If no total was ever set, total becomes 1
        /// first: total 0 gives total 1 and done 1, so GetRateDonePerunit returns 1 and not 0.
        /// </summary>
        public void CompleteWork(string message)
        {
            lock (mSyncLock)
            {
                if (mTotalWork == 0)
                    mTotalWork = 1;

                mWorkDone = mTotalWork;
                mMessage = message;
            }
        }

        public ProgressInfo GetProgressInfo()
        {
            lock (mSyncLock)
            {
                return new ProgressInfo(mWorkDone, mTotalWork, mMessage);
            }
        }

        public bool IsProgressInfoUpToDate(ProgressInfo info)
        {
            lock (mSyncLock)
            {
                return IsUpToDate(info);
            }
        }

        /// <summary>
        /// Returns false and leaves info untouched when it already matches; otherwise copies all
        /// three values and returns true, so a poller can redraw only on change.
        /// </summary>
        public bool UpdateProgressInfo(ProgressInfo info)
        {
            lock (mSyncLock)
            {
                if (IsUpToDate(info))
                    return false;

                info.Update(
                    mWorkDone,
                    mTotalWork,
                    mMessage);
                return true;
            }
        }

        public void Cancel()
        {
            lock (mSyncLock)
            {
                CancelToken.Cancel();
            }
        }

        public bool IsCancelled()
        {
            lock (mSyncLock)
            {
                return CancelToken.IsCancelled();
            }
        }

        /// <summary>
        /// Callers must already hold mSyncLock. The string != operator compares message text by
        /// value, not by reference.
        /// </summary>
        bool IsUpToDate(ProgressInfo info)
        {
            if (info.WorkDone != mWorkDone)
                return false;

            if (info.Message != mMessage)
                return false;

            if (info.TotalWork != mTotalWork)
                return false;

            return true;
        }

        int mTotalWork;
        int mWorkDone;
        string mMessage = string.Empty;
        object mSyncLock = new object();

        public CancelToken CancelToken = new CancelToken();

        /// <summary>
        /// A copy of the values, not a live view; only ProgressStatus can refresh it, through the
        /// internal Update.
        /// </summary>
        public class ProgressInfo
        {
            internal ProgressInfo(int workDone, int totalWork, string message)
            {
                mWorkDone = workDone;
                mTotalWork = totalWork;
                mMessage = message;
            }

            internal void Update(int workDone, int totalWork, string message)
            {
                mWorkDone = workDone;
                mTotalWork = totalWork;
                mMessage = message;
            }

            public int TotalWork { get { return mTotalWork; } }
            public int WorkDone { get { return mWorkDone; } }
            public string Message { get { return mMessage; } }

            /// <summary>
            /// Example: done 3 and total 4 give 0.75. A total of 0 returns 0 instead of dividing;
            /// done is not capped, so more increments than the total give a value above 1.
            /// </summary>
            public double GetRateDonePerunit()
            {
                if (mTotalWork == 0)
                    return 0;

                return ((double)mWorkDone) / ((double)mTotalWork);
            }

            int mTotalWork;
            int mWorkDone;
            string mMessage;
        }
    }
}
