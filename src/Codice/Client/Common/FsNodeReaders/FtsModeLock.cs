/*
 * Coordinates fts use: any number of directory listings may hold it together, while a tree walk
 * needs it alone. Listings never wait; they are refused while a tree walk runs or waits, so a
 * steady stream of listings cannot starve a walk. Tree walks block on the monitor until every
 * listing and any running walk has released.
 */
using System.Threading;

namespace Codice.Client.Common.FsNodeReaders
{
    internal class FtsModeLock
    {
        internal bool TryAcquireReadChildrenLock()
        {
            lock (mSyncLock)
            {
                if (mbIsExclusiveReaderRunning || mWaitingExclusiveReaders > 0)
                    return false;

                mSharedReaders++;
            }

            return true;
        }

        internal void AcquireReadTreeLock()
        {
            lock (mSyncLock)
            {
                while (mSharedReaders > 0 || mbIsExclusiveReaderRunning)
                {
                    // Counted for each wait so that listings arriving meanwhile are refused; the
                    // loop rechecks both conditions after every wakeup.
                    mWaitingExclusiveReaders++;
                    Monitor.Wait(mSyncLock);
                    mWaitingExclusiveReaders--;
                }

                mbIsExclusiveReaderRunning = true;
            }
        }

        internal void ReleaseReadChildrenLock()
        {
            lock (mSyncLock)
            {
                mSharedReaders--;
                Monitor.Pulse(mSyncLock);
            }
        }

        internal void ReleaseReadTreeLock()
        {
            lock (mSyncLock)
            {
                mbIsExclusiveReaderRunning = false;
                Monitor.Pulse(mSyncLock);
            }
        }

        int mSharedReaders;
        int mWaitingExclusiveReaders;
        bool mbIsExclusiveReaderRunning;

        readonly object mSyncLock = new object();
    }
}
