/*
 * Hands out byte arrays whose lengths are powers of two between a minimum and a maximum, keeping
 * one SizeBufferPool per length in mPoolsBySize. A request is rounded up to the next power of two
 * and served by the pool for that length. Requests above the maximum get a plain new array, and
 * ReturnBuffer quietly drops arrays whose length has no pool. BuildPool creates the ladder of
 * pools from per-size settings, InitShared publishes one instance through Shared, and
 * TryIncrementMaxBufferSize can add larger pools later. mSyncLock guards only the dictionary;
 * blocking for free buffers happens inside each SizeBufferPool under that pool's own lock.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.Utils.Buffers
{
    public class FlexibleBufferPool
    {
        /// <summary>
        /// Creates an empty pool map that only BuildPool fills; an instance built here alone serves
        /// every request with a fresh array.
        /// </summary>
        FlexibleBufferPool(
            int minBufferSize,
            int maxBufferSize,
            int numPools)
        {
            mMinBufferSize = minBufferSize;
            mMaxBufferSize = maxBufferSize;
            mPoolsBySize = new Dictionary<int, SizeBufferPool>(numPools);
        }

        public static FlexibleBufferPool Shared
        {
            get
            {
                // The fallback has no size pools and a maximum of 0, so every TakeBuffer allocates
                // a new array and every ReturnBuffer is ignored.
                if (mShared == null)
                {
                    // This is just in case somebody tries to create a BufferPoolStream
                    // without initializing the BufferPool first
                    mLog.Warn(
                        "There was no initialized buffer pool - You're working without any buffer pool");
                    mShared = new FlexibleBufferPool(0, 0, 0);
                }

                return mShared;
            }
        }

        public int MaxBufferSize
        {
            get { return mMaxBufferSize; }
        }

        /// <summary>
        /// Replaces any earlier shared instance, including the empty fallback, and logs the lines
        /// from GetConfig.
        /// </summary>
        public static void InitShared(
            FlexibleBufferPool bufferPool)
        {
            mShared = bufferPool;

            mLog.Info("Initialized shared buffer pool.");

            foreach (string config in bufferPool.GetConfig())
            {
                mLog.Info(config);
            }
        }

        public static FlexibleBufferPool BuildPool(
            int minBufferSize,
            int maxBufferSize,
            Dictionary<int, int> numBuffersBeforeWaitBySize,
            Dictionary<int, int> waitTimeBySize)
        {
            // The minimum is at least 8 bytes, so the eight marker bytes that SizeBufferPool
            // writes into every returned array fit; larger values round up to a power of two. The
            // maximum also rounds up and is never below the minimum.
            minBufferSize = minBufferSize < 8 ? 8 : GetBufferSize(minBufferSize);
            maxBufferSize = maxBufferSize < minBufferSize ? minBufferSize : GetBufferSize(maxBufferSize);

            // One pool per power of two from the minimum to the maximum inclusive. Example: min 8
            // and max 1024 give 10 - 3 + 1 = 8 pools of 8, 16, 32, 64, 128, 256, 512 and 1024
            // bytes.
            int numPools =
                (int)(Math.Log(maxBufferSize, 2) - Math.Log(minBufferSize, 2)) + 1;

            FlexibleBufferPool result = new FlexibleBufferPool(
                GetBufferSize(minBufferSize),
                GetBufferSize(maxBufferSize),
                numPools);

            int bufferSize = minBufferSize;
            for (int i = 0; i < numPools; i++)
            {
                // Missing settings come back as -1, which SizeBufferPool replaces with its
                // defaults.
                int waitTime = GetConfigValueForSize(bufferSize, waitTimeBySize);
                int minBuffersBeforeWait = GetConfigValueForSize(bufferSize, numBuffersBeforeWaitBySize);

                SizeBufferPool pool = new SizeBufferPool(
                    bufferSize, waitTime, minBuffersBeforeWait);
                result.mPoolsBySize.Add(bufferSize, pool);

                bufferSize *= 2;
            }

            return result;
        }

        /// <summary>
        /// Returns 0 both for sizes above the maximum and for sizes that have no pool.
        /// </summary>
        public int GetConfiguredWaitTimeForBuffer(int size)
        {
            if (size > mMaxBufferSize)
            {
                // if the buffer extends the max size, buffer won't be extended
                return 0;
            }

            int bufferSize = size <= mMinBufferSize ? mMinBufferSize : GetBufferSize(size);

            SizeBufferPool pool;
            if (!TryGetPool(bufferSize, out pool))
            {
                return 0;
            }

            return pool.WaitTimeToCreateANewBuffer;
        }

        public byte[] TakeBuffer(int size)
        {
            return TakeBufferUsingConfiguredWaitTime(size);
        }

        /// <summary>
        /// -2 is below -1, which TakeBuffer reads as a request for the pool's configured wait; -1
        /// itself is passed on as a wait without limit.
        /// </summary>
        public byte[] TakeBufferUsingConfiguredWaitTime(int size)
        {
            return TakeBuffer(size, -2);
        }

        /// <summary>
        /// A waitTime of 0 never blocks, and a positive value is the number of milliseconds
        /// GetBuffer may wait for a returned array before it allocates one.
        /// </summary>
        public byte[] TakeBuffer(int size, int waitTime)
        {
            // These arrays have the exact requested size and bypass the pools; ReturnBuffer
            // ignores lengths above the maximum.
            if (size > mMaxBufferSize)
            {
                mLog.InfoFormat(
                    "Required buffer size {0} is too big to use the pool (max pool size {1})",
                    size, mMaxBufferSize);
                return new byte[size];
            }

            // Example with a minimum of 8: size 5 maps to the 8-byte pool, 100 maps to the
            // 128-byte pool and 128 stays 128. The caller receives the rounded length, not size.
            int bufferSize = size <= mMinBufferSize ? mMinBufferSize : GetBufferSize(size);

            SizeBufferPool pool;
            if (!TryGetPool(bufferSize, out pool))
            {
                // Should not happen - the pool should not be null
                mLog.InfoFormat("Pool for size {0} is not found.", size);
                return new byte[size];
            }

            if (waitTime < -1)
            {
                waitTime = pool.WaitTimeToCreateANewBuffer;
            }

            byte[] buffer = pool.GetBuffer(waitTime);
            return buffer;
        }

        public void ReturnBuffer(byte[] buffer)
        {
            if (buffer == null
                || buffer.Length > mMaxBufferSize
                || buffer.Length < mMinBufferSize)
            {
                // The size is not handled by the pool
                return;
            }

            SizeBufferPool pool;
            // Only exact pool lengths are accepted; an array of length 100 inside the range finds
            // no pool and is simply dropped.
            if (!TryGetPool(buffer.Length, out pool))
            {
                // the pool is not handled - should not happen
                return;
            }

            pool.ReturnBuffer(buffer);
        }

        /// <summary>
        /// -1 marks a size that no pool serves; otherwise this applies the same rounding as
        /// TakeBuffer.
        /// </summary>
        public int CalculateBufferSizeForSize(int size)
        {
            if (size > mMaxBufferSize)
            {
                return -1;
            }

            if (size > mMinBufferSize)
            {
                return GetBufferSize(size);
            }

            return mMinBufferSize;
        }

        public List<SizeBufferPool> GetSizeBufferPoolsForTesting()
        {
            lock (mSyncLock)
            {
                return new List<SizeBufferPool>(mPoolsBySize.Values);
            }
        }

        public SizeBufferPool GetSizeBufferPoolForTesting(int size)
        {
            lock (mSyncLock)
            {
                return mPoolsBySize[size];
            }
        }

        public List<string> GetConfig()
        {
            List<SizeBufferPool> pools;
            lock (mSyncLock)
            {
                pools = new List<SizeBufferPool>(mPoolsBySize.Values);
            }

            // The snapshot is taken under the lock, and sorting and formatting happen outside it,
            // so they don't block TryGetPool callers.
            pools.Sort(SizeBufferPoolSizeSorter.Default);

            List<string> statusLines = new List<string>(pools.Count + 5);
            statusLines.Add("BUFFER POOL CONFIG");
            statusLines.Add("Min buffer size: " + Codice.Client.Common.SizeConverter.ConvertToSizeString(mMinBufferSize));
            statusLines.Add("Max buffer size: " + Codice.Client.Common.SizeConverter.ConvertToSizeString(mMaxBufferSize));
            statusLines.Add(string.Format("{0,-20} {1,-28} {2,-28}", "Buffer size", "Num buffers before wait", "wait time"));
            statusLines.Add(string.Format("{0,20} {1,28} {2,28}", new string('=', 20), new string('=', 28), new string('=', 28)));

            foreach (SizeBufferPool pool in pools)
            {
                statusLines.Add(string.Format(
                    "{0,-20} {1,28} {2,28}",
                    Codice.Client.Common.SizeConverter.ConvertToSizeString(pool.Size),
                    pool.MinBuffersBeforeWait,
                    pool.WaitTimeToCreateANewBuffer));
            }

            return statusLines;
        }

        public List<string> GetStats()
        {
            List<SizeBufferPool> pools;
            lock (mSyncLock)
            {
                pools = new List<SizeBufferPool>(mPoolsBySize.Values);
            }

            pools.Sort(SizeBufferPoolSizeSorter.Default);

            List<string> statusLines = new List<string>(pools.Count + 4);
            statusLines.Add("BUFFER POOL USAGE");
            statusLines.Add(string.Format(
                "{0,-20} {1,-28} {2,-28} {3,-20}",
                "Buffer size",
                "Num available buffers",
                "Num created buffers",
                "Memory used"));
            statusLines.Add(string.Format(
                "{0,20} {1,28} {2,28} {3,20}",
                new string('=', 20),
                new string('=', 28),
                new string('=', 28),
                new string('=', 20)));

            int totalCreatedBuffers = 0;
            int totalAvailableBuffers = 0;
            long totalMemorySize = 0;
            foreach (SizeBufferPool pool in pools)
            {
                SizeBufferPool.StatusInfo statusInfo = pool.GetStatusInfo();

                // Memory is the pool length times the arrays created, including those still
                // checked out, and it is computed as a long so large pools don't overflow an int.
                long poolMemory = ((long)pool.Size) * statusInfo.NumCreatedBuffers;

                statusLines.Add(string.Format(
                    "{0,-20} {1,28} {2,28} {3,20}",
                    Codice.Client.Common.SizeConverter.ConvertToSizeString(pool.Size),
                    statusInfo.NumAvailableBuffers,
                    statusInfo.NumCreatedBuffers,
                    Codice.Client.Common.SizeConverter.ConvertToSizeString(poolMemory)));

                totalCreatedBuffers += statusInfo.NumCreatedBuffers;
                totalAvailableBuffers += statusInfo.NumAvailableBuffers;
                totalMemorySize += poolMemory;
            }

            statusLines.Add(string.Format(
                "{0,-20} {1,28} {2,28} {3,20}",
                "Total",
                totalAvailableBuffers,
                totalCreatedBuffers,
                Codice.Client.Common.SizeConverter.ConvertToSizeString(totalMemorySize)));

            return statusLines;
        }

        public bool TryIncrementMaxBufferSize(int maxBufferSize)
        {
            // The requested maximum is rounded up first, so asking for 3000 with a current maximum
            // of 1024 targets 4096.
            maxBufferSize = GetBufferSize(maxBufferSize);

            lock (mSyncLock)
            {
                // Only growth is allowed; an equal or smaller value changes nothing.
                if (maxBufferSize <= mMaxBufferSize)
                {
                    return false;
                }

                SizeBufferPool lastPool;
                // The new pools copy their settings from the current largest pool, and without
                // that pool nothing is added.
                if (!mPoolsBySize.TryGetValue(mMaxBufferSize, out lastPool))
                {
                    return false;
                }

                // Example: raising the maximum from 1024 to 4096 adds pools for 2048 and 4096.
                for (int newSize = mMaxBufferSize * 2; newSize <= maxBufferSize; newSize *= 2)
                {
                    if (mPoolsBySize.ContainsKey(newSize))
                    {
                        continue;
                    }

                    mPoolsBySize.Add(
                        newSize,
                        new SizeBufferPool(
                            newSize,
                            lastPool.WaitTimeToCreateANewBuffer,
                            lastPool.MinBuffersBeforeWait));
                }

                // The new maximum is set after its pools are added and still inside the lock, so a
                // request that passes the new size check finds its pool.
                mMaxBufferSize = maxBufferSize;
                return true;
            }
        }

        /// <summary>
        /// Raises how many arrays one size's pool creates before it starts waiting, rounding size
        /// the same way TakeBuffer does; SizeBufferPool refuses to lower the count.
        /// </summary>
        public bool TryIncrementNumBuffersBeforeWait(int size, int numBuffersBeforeWait)
        {
            SizeBufferPool pool;
            int bufferSize = size <= mMinBufferSize ? mMinBufferSize : GetBufferSize(size);
            lock (mSyncLock)
            {
                if (!mPoolsBySize.TryGetValue(bufferSize, out pool))
                {
                    return false;
                }
            }

            return pool.TryIncrementMinBuffersBeforeWait(numBuffersBeforeWait);
        }

        public void FillBuffersWithZerosForTesting()
        {
            lock (mSyncLock)
            {
                foreach (SizeBufferPool pool in mPoolsBySize.Values)
                {
                    pool.FillBuffersWithZerosForTesting();
                }
            }
        }

        /// <summary>
        /// Dictionary reads go through the lock because TryIncrementMaxBufferSize can add pools at
        /// the same time.
        /// </summary>
        bool TryGetPool(int size, out SizeBufferPool pool)
        {
            lock (mSyncLock)
            {
                return mPoolsBySize.TryGetValue(size, out pool);
            }
        }

        /// <summary>
        /// Finds the setting for size by halving the key until a match turns up. Example: settings
        /// {1024: 5} and size 4096 try 4096, 2048 and then 1024, and return 5. Sizes below the
        /// smallest key, and null or empty settings, give -1.
        /// </summary>
        static int GetConfigValueForSize(int size, Dictionary<int, int> valuesBySize)
        {
            if (valuesBySize == null || valuesBySize.Count == 0)
            {
                return -1;
            }

            int value = -1;
            while (!valuesBySize.TryGetValue(size, out value))
            {
                size /= 2;

                if (size <= 0)
                {
                    return -1;
                }
            }

            return value;
        }

        /// <summary>
        /// Powers of two map to themselves; for example 100 becomes 128 and 128 stays 128.
        /// </summary>
        static int GetBufferSize(int size)
        {
            // Well-known technique to get the next power-of-2 of any integer.
            size--;
            // Subtracting one first keeps exact powers of two unchanged. The shifts copy the
            // highest set bit into every lower bit, and the final increment carries into the next
            // power of two.
            size |= size >> 1;
            size |= size >> 2;
            size |= size >> 4;
            size |= size >> 8;
            size |= size >> 16;
            size++;
            return size;
        }

        /// <summary>
        /// Guards mPoolsBySize only; each SizeBufferPool has its own lock.
        /// </summary>
        object mSyncLock = new object();

        Dictionary<int, SizeBufferPool> mPoolsBySize;
        readonly int mMinBufferSize;
        /// <summary>
        /// Volatile because TakeBuffer, ReturnBuffer and CalculateBufferSizeForSize read it without
        /// the lock while TryIncrementMaxBufferSize may raise it.
        /// </summary>
        volatile int mMaxBufferSize;

        /// <summary>
        /// Set by InitShared, or lazily by the Shared getter.
        /// </summary>
        static volatile FlexibleBufferPool mShared;

        static ILog mLog = LogManager.GetLogger("BufferPool");
    }
}
