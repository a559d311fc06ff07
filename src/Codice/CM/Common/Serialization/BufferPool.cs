/*
 * Hands out fixed-size byte buffers, creating them lazily and reusing released ones, while a
 * counting semaphore caps how many can be held at once. GetBuffer first takes a semaphore slot,
 * blocking while none is left, then dequeues an idle buffer or allocates a new one under the pool
 * lock. ReleaseBuffer queues the buffer again and gives the slot back. SetLimit shifts the
 * semaphore count by the difference between the new and old limits, so the cap can change while
 * buffers are out.
 */
using System.Collections;

using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Keeps a set of buffers for clients to get and release buffers.
    /// When clients can't get a free buffer, they are blocked until a
    /// buffer is ready.
    /// </summary>
    public class BufferPool
    {
        internal class Semaphore
        {
            /// <summary>
            /// Number of free slots. It can go negative after Adjust lowers the limit, and then
            /// Enter blocks until enough Release calls bring it above zero.
            /// </summary>
            private long mCount;

            #region Constructors/Destructors

            internal Semaphore() :
                this(0)
            {
            }

            #endregion

            internal void Enter(string name)
            {
                mLog.DebugFormat("-> Entering with name {0} ({1})", name, mCount);

                lock (mLock)
                {
                    // This is a loop rather than a single check because a woken thread must test
                    // the count again: another thread may have taken the slot first.
                    while (mCount <= 0)
                        System.Threading.Monitor.Wait(mLock);
                    mCount--;
                }
            }

            private object mLock = new object();
            internal Semaphore(int initial)
            {
                mCount = initial;
            }

            internal void Release(string name)
            {
                mLog.DebugFormat("<- Releasing with name {0} ({1})", name, mCount);

                lock (mLock)
                {
                    mCount++;
                    // Pulse wakes one waiter, since the count rose by exactly one.
                    System.Threading.Monitor.Pulse(mLock);
                }
            }

            internal void Adjust(long delta)
            {
                lock (mLock)
                {
                    mCount += delta;
                    // PulseAll is used because a rise of more than one can let several waiters
                    // proceed. Example: with limit 5 and all buffers out the count is 0;
                    // SetLimit(3) makes it -2, so three releases are needed before the next Enter
                    // returns.
                    System.Threading.Monitor.PulseAll(mLock);
                }
            }
        }

        private BufferPool.Semaphore mSem;
        private int mLimit;
        private string mName;
        private static readonly ILog mLog = LogManager.GetLogger("BufferPool");

        private Queue mFree = new Queue();
        private object mLock = new object();

        private int mAllocations = 0;
        /// <summary>
        /// The default is 5 MiB (5242880 bytes), kept when the constructor receives a size of zero
        /// or less.
        /// </summary>
        private int mBufferSize = 5 * 1024 * 1024;

        public BufferPool(string name, int bufferSize, int semLimit)
        {
            mName = name;

            if (bufferSize > 0)
                mBufferSize = bufferSize;

            mSem = new BufferPool.Semaphore(semLimit);
            mLimit = semLimit;
            
            mLog.InfoFormat("[{0}] BufferPool created with {1:f2} Mb size and {2} max buffers",
                mName, mBufferSize / 1024f / 1024f, semLimit);
        }

        public byte[] GetBuffer()
        {
            // The slot is taken before mLock. Waiting here while holding mLock would stop
            // ReleaseBuffer from enqueuing and releasing, so no slot could ever come free.
            mSem.Enter(mName);

            lock (mLock)
            {
                if (mFree.Count == 0)
                {
                    mLog.DebugFormat("{0} [{1}] buffers allocated", mName, ++mAllocations);
                    return new byte[mBufferSize];
                }
                
                return (byte[])mFree.Dequeue();
            }
        }

        public void ReleaseBuffer(byte[] buffer)
        {
            // A null buffer or one of another size is ignored: it is not queued and no semaphore
            // slot is released.
            if (buffer == null || buffer.Length != mBufferSize)
                return;

            lock (mLock)
            {
                mFree.Enqueue(buffer);
            }

            mSem.Release(mName);
        }

        public void SetLimit(int limit)
        {
            lock (mLock)
            {
                mSem.Adjust((long)limit - mLimit);
                mLimit = limit;
            }
        }

        /// <summary>
        /// Clear the content of the idle buffers
        /// </summary>
        public void ClearBuffers()
        {
            lock (mLock)
            {
                // Only idle buffers in the queue are zeroed; buffers currently held by callers
                // keep their contents.
                foreach (byte[] b in mFree)
                {
                    System.Array.Clear(b, 0, b.Length);
                }
            }
        }
    }

}
