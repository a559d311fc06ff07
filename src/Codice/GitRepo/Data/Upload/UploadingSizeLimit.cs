/*
 * Caps the total size of work in flight. AddSize blocks until the running total plus the new size
 * fits within the maximum. RemoveSize gives size back and wakes all waiters so each rechecks.
 * Disable releases every blocked caller and turns both calls into no-ops.
 */
using System.Threading;

namespace Codice.GitRepo.Data.Upload
{
    internal class UploadingSizeLimit
    {
        internal UploadingSizeLimit(int maxSize)
        {
            mCurrentSize = 0;
            mMaxSize = maxSize;
        }

        internal void AddSize(int size)
        {
            Monitor.Enter(mLock);
            try
            {
                if (mbIsDisabled)
                    return;

                // Example with max 100 and 80 in use: adding 30 waits until a RemoveSize brings
                // the total to 70 or less, or until Disable is called.
                while (!mbIsDisabled && mCurrentSize + size > mMaxSize)
                    Monitor.Wait(mLock);

                mCurrentSize += size;
            }
            finally
            {
                Monitor.Exit(mLock);
            }
        }

        internal void RemoveSize(int size)
        {
            Monitor.Enter(mLock);
            try
            {
                if (mbIsDisabled)
                    return;

                mCurrentSize -= size;

                Monitor.PulseAll(mLock);
            }
            finally
            {
                Monitor.Exit(mLock);
            }
        }

        internal void Disable()
        {
            Monitor.Enter(mLock);
            try
            {
                mbIsDisabled = true;
                Monitor.PulseAll(mLock);
            }
            finally
            {
                Monitor.Exit(mLock);
            }
        }

        int mCurrentSize;
        bool mbIsDisabled;
        int mMaxSize;
        object mLock = new object();
    }
}
