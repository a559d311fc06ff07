/*
 * Refreshes a dictionary from a memory-mapped file and leaves the decoding of the raw bytes to an
 * IUpdateCache. Each UpdateContentIfNeeded call compares the file's edition and write times with
 * those saved after the last refresh. A newer edition time is treated as a reset: the cache is
 * cleared and the file is reread from offset 10. A newer write time alone decodes only the bytes
 * that follow the saved offset. The read pointer is held only for the decode and is released in
 * finally.
 */
using System;
using System.Collections.Generic;

using Codice.Utils;

namespace DatalayerFs.Caches.Loaders
{
    public unsafe class CacheUpdateLoader<T1, T2> : ThreadSafeCache<T1, T2>.ILoader
    {
        public interface IUpdateCache
        {
            void Update(
                byte* pData,
                long startOffset,
                long length,
                Dictionary<T1, T2> cache);
        }

        public CacheUpdateLoader(
            Func<IMemoryMappedStorageFile> getContentContentFile,
            IUpdateCache updateCache)
        {
            mGetContentFile = getContentContentFile;
            mUpdateCache = updateCache;
        }

        bool ThreadSafeCache<T1, T2>.ILoader.UpdateContentIfNeeded(Dictionary<T1, T2> cache)
        {
            IMemoryMappedStorageFile file = mGetContentFile();

            if (file == null)
                return false;

            // A reset also counts as a change, so bIsChanged is true whenever bIsReset is, and the
            // early return below depends only on bIsChanged.
            bool bIsReset = GetLastEditionUtcTimeOnMultiInstance(file) > mLastResetTime;
            bool bIsChanged = bIsReset || GetLastWriteUtcTimeOnMultiInstance(file) > mLastReadTime;

            if (!bIsReset && !bIsChanged)
                return false;

            long lastReadOffset = mLastReadOffset;
            if (bIsReset)
            {
                lastReadOffset = 10; //first 10 bytes have to be excluded in all files
                cache.Clear();
            }

            long length;
            byte* pData = file.AcquireReadPointer(out length);

            try
            {
                // The decoder receives the whole mapped region together with the start offset and
                // length, and must add entries for the bytes in between.
                mUpdateCache.Update(pData, lastReadOffset, length, cache);

                // The full mapped length becomes the next start offset, so a later call decodes
                // only what lies past it; for example, after reading 130 bytes the next update
                // starts at byte 130.
                mLastReadOffset = length;

                // The offset and times are saved only after Update returns, so a call that throws
                // leaves them unchanged and the next call reads the same range again.
                mLastReadTime = GetLastWriteUtcTimeOnMultiInstance(file);
                if (bIsReset)
                    mLastResetTime = GetLastEditionUtcTimeOnMultiInstance(file);

                return true;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        static DateTime GetLastEditionUtcTimeOnMultiInstance(IMemoryMappedStorageFile file)
        {
            return ((StandardPerfMemoryMappedFile)file).GetLastEditionUtcTimeOnMultiInstance();
        }

        static DateTime GetLastWriteUtcTimeOnMultiInstance(IMemoryMappedStorageFile file)
        {
            return ((StandardPerfMemoryMappedFile)file).GetLastWriteUtcTimeOnMultiInstance();
        }

        /// <summary>
        /// Both times start at MinValue, so the first call sees any real file time as newer and
        /// performs a reset with a full read.
        /// </summary>
        DateTime mLastReadTime = DateTime.MinValue;
        DateTime mLastResetTime = DateTime.MinValue;
        long mLastReadOffset = 10;

        readonly Func<IMemoryMappedStorageFile> mGetContentFile;
        readonly IUpdateCache mUpdateCache;
    }

}
