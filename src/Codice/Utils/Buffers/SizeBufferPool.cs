/*
 * Keeps a queue of free arrays that all have one length and decides, when the queue is empty,
 * whether to allocate a new array at once or wait for one to come back. Callers take arrays with
 * GetBuffer and give them back with ReturnBuffer; both run under mSyncLock, and ReturnBuffer wakes
 * one waiting taker. A returned array gets a fixed eight-byte pattern in its last bytes.
 * ReturnBuffer uses that pattern to spot an array given back twice, and GetBuffer clears it to
 * zero on the way out.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.Utils.Buffers
{
    public class SizeBufferPool
    {
        public static void MarkAsReturnerForTesting(byte[] buffer)
        {
            MarkAsReturned(buffer);
        }

        public struct StatusInfo
        {
            public int NumCreatedBuffers;
            public int NumAvailableBuffers;
        }

        public const int DEFAULT_WAIT_TIME = 10;
        public const int DEFAULT_MIN_BUFFERS_BEFORE_WAIT = 1;

        public SizeBufferPool(int size, int waitTimeToCreateNewBuffer, int minBuffersBeforeWait)
        {
            mSize = size;
            // Negative settings, such as the -1 that BuildPool passes for a missing value, become
            // 10 ms and one array.
            mWaitTimeToCreateNewBuffer = waitTimeToCreateNewBuffer < 0 ? DEFAULT_WAIT_TIME : waitTimeToCreateNewBuffer;
            mMinBuffersBeforeWait = minBuffersBeforeWait < 0 ? DEFAULT_MIN_BUFFERS_BEFORE_WAIT : minBuffersBeforeWait;
        }

        public int Size
        {
            get { return mSize; }
        }

        public int MinBuffersBeforeWait
        {
            get { return mMinBuffersBeforeWait; }
        }

        public int WaitTimeToCreateANewBuffer
        {
            get { return mWaitTimeToCreateNewBuffer; }
        }

        public void ReturnBuffer(byte[] buffer)
        {
            lock (mSyncLock)
            {
                // Caller data could end in the same bytes as the marker, so an array counts as a
                // duplicate only if it is also in the queue; the linear Contains scan runs only
                // when the marker matches.
                if (IsAlreadyReturned(buffer)
                    && mPool.Contains(buffer))
                {
                    mLog.ErrorFormat("Buffer size {0} is returned twice.", mSize);
                    return;
                }

                MarkAsReturned(buffer);
                mPool.Enqueue(buffer);
                // Pulse wakes one thread blocked in GetBuffer's Monitor.Wait, and that thread
                // checks the queue again.
                Monitor.Pulse(mSyncLock);
            }
        }

        public byte[] GetBuffer(int waitTime)
        {
            lock (mSyncLock)
            {
                if (mPool.Count > 0)
                {
                    return CleanMark(mPool.Dequeue());
                }

                // Until mMinBuffersBeforeWait arrays exist, or when the caller asked for no wait,
                // an empty queue means immediate allocation. Example: with a minimum of 2, the
                // first two takes on an empty pool allocate and the third waits.
                if (mNumCreatedBuffers < mMinBuffersBeforeWait
                    || waitTime == 0)
                {
                    ++mNumCreatedBuffers;
                    return new byte[mSize];
                }

                // Wait releases the lock. It returns true when pulsed and false after waitTime
                // milliseconds, and -1 waits without a limit. A pulsed thread can still find the
                // queue empty if another taker got the lock first.
                if (Monitor.Wait(mSyncLock, waitTime))
                {
                    if (mPool.Count > 0)
                    {
                        return CleanMark(mPool.Dequeue());
                    }
                }

                // After a timeout or a lost race the pool allocates anyway, so waiting only delays
                // allocation and never replaces it, and mNumCreatedBuffers can grow past the
                // minimum.
                ++mNumCreatedBuffers;
                return new byte[mSize];
            }
        }

        public StatusInfo GetStatusInfo()
        {
            lock (mSyncLock)
            {
                return new StatusInfo
                {
                    NumCreatedBuffers = mNumCreatedBuffers,
                    NumAvailableBuffers = mPool.Count
                };
            }
        }

        /// <summary>
        /// Only raises the count; the field is volatile so GetBuffer sees the new value.
        /// </summary>
        public bool TryIncrementMinBuffersBeforeWait(int numBuffersBeforeWait)
        {
            if (numBuffersBeforeWait < mMinBuffersBeforeWait)
            {
                return false;
            }

            mMinBuffersBeforeWait = numBuffersBeforeWait;
            return true;
        }

        internal void FillBuffersWithZerosForTesting()
        {
            lock (mSyncLock)
            {
                foreach (byte[] buffer in mPool)
                {
                    Array.Clear(buffer, 0, buffer.Length);
                }
            }
        }

        /// <summary>
        /// Compares the last eight bytes with the pattern that MarkAsReturned writes.
        /// </summary>
        static bool IsAlreadyReturned(byte[] buffer)
        {
            return
                 buffer[buffer.Length-1] == (byte)255 &&
                 buffer[buffer.Length-2] == (byte)250 &&
                 buffer[buffer.Length-3] == (byte)200 &&
                 buffer[buffer.Length-4] == (byte)150 &&
                 buffer[buffer.Length-5] == (byte)100 &&
                 buffer[buffer.Length-6] == (byte)50 &&
                 buffer[buffer.Length-7] == (byte)1 &&
                 buffer[buffer.Length-8] == (byte)255;
        }

        static void MarkAsReturned(byte[] buffer)
        {
            buffer[buffer.Length-1] = (byte)255;
            buffer[buffer.Length-2] = (byte)250;
            buffer[buffer.Length-3] = (byte)200;
            buffer[buffer.Length-4] = (byte)150;
            buffer[buffer.Length-5] = (byte)100;
            buffer[buffer.Length-6] = (byte)50;
            buffer[buffer.Length-7] = (byte)1;
            buffer[buffer.Length-8] = (byte)255;
        }

        /// <summary>
        /// Zeros the marker so the taker doesn't see it; the rest of the array keeps the previous
        /// user's bytes.
        /// </summary>
        static byte[] CleanMark(byte[] buffer)
        {
            buffer[buffer.Length-1] = (byte)0;
            buffer[buffer.Length-2] = (byte)0;
            buffer[buffer.Length-3] = (byte)0;
            buffer[buffer.Length-4] = (byte)0;
            buffer[buffer.Length-5] = (byte)0;
            buffer[buffer.Length-6] = (byte)0;
            buffer[buffer.Length-7] = (byte)0;
            buffer[buffer.Length-8] = (byte)0;
            return buffer;
        }

        readonly int mSize;
        readonly int mWaitTimeToCreateNewBuffer;
        volatile int mMinBuffersBeforeWait;
        /// <summary>
        /// Counts every array this pool has allocated, whether or not it has come back; GetStats
        /// multiplies it by Size to report memory.
        /// </summary>
        int mNumCreatedBuffers;

        object mSyncLock = new object();

        /// <summary>
        /// Free arrays waiting to be taken, served first in, first out.
        /// </summary>
        Queue<byte[]> mPool = new Queue<byte[]>();

        static readonly ILog mLog = LogManager.GetLogger("BufferPool");
    }
}
