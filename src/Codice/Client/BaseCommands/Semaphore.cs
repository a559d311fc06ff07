/*
 * Provides a counting semaphore built on Monitor. Enter blocks until the count covers the whole
 * request and then takes it all at once. Release gives back a single unit and wakes every waiter.
 * For example, with a count of 1, Enter(2) waits until one Release brings the count to 2.
 */
using System.Threading;

namespace Codice.Client.BaseCommands
{
    class Semaphore
    {
        long mCount;
        object mLock = new object();

        internal Semaphore(int initial)
        {
            mCount = initial;
        }

        internal void Enter(int count)
        {
            Monitor.Enter(mLock);
            try
            {
                while (mCount - count < 0)
                {
                    Monitor.Wait(mLock);
                }
                mCount -= count;
            }
            finally
            {
                Monitor.Exit(mLock);
            }
        }

        internal void Release()
        {
            Monitor.Enter(mLock);
            try
            {
                mCount++;
                // PulseAll wakes every waiter, each of which then checks the count again under the lock.
                Monitor.PulseAll(mLock);
            }
            finally
            {
                Monitor.Exit(mLock);
            }
        }
    }
}
