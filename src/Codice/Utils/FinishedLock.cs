/*
 * Guards one finished flag with a ReaderWriterLock, so many threads can read it at once while
 * SetFinished takes exclusive access. Nothing in this class ever clears the flag once it is set.
 */
using System.Threading;
namespace Codice.Utils
{
    class FinishedLock
    {
        public FinishedLock()
        {
            mLock = new ReaderWriterLock();
            mbFinish = false;
        }

        internal bool IsFinished()
        {
            // The infinite timeout means both methods block until the lock is granted.
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return mbFinish;
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        internal void SetFinished()
        {
            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                mbFinish = true;
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        ReaderWriterLock mLock;
        bool mbFinish;
    }
}
