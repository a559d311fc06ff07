/*
 * A pair of dictionaries mapping T1 to T2 and back, guarded by one private lock, with an optional
 * loader. UpdateContentIfNeeded hands both dictionaries to the loader under that lock, so a
 * refresh never overlaps a read or Set. Without a loader the cache is filled only by Set or by the
 * dictionaries given to BuildWithContent. List results are copies taken under the lock, so callers
 * can enumerate them after it is released.
 */
using System.Collections.Generic;
using Codice.Utils;

namespace DatalayerFs.Caches
{
    public class ThreadSafeBidirectionalCache<T1, T2> : IUpdateCacheContent
    {
        /// <summary>
        /// Implementations fill or extend both dictionaries in place, and return what
        /// UpdateContentIfNeeded passes back.
        /// </summary>
        public interface ILoader
        {
            bool UpdateContentIfNeeded(Dictionary<T1, T2> directCache,
                Dictionary<T2, T1> reverseCache);
        }

        private ThreadSafeBidirectionalCache(Dictionary<T1, T2> directCache,
            Dictionary<T2, T1> reverseCache,
            ILoader loader)
        {
            mLoader = loader;
            mDirectCache = directCache;
            mReverseCache = reverseCache;
        }

        public static ThreadSafeBidirectionalCache<T1, T2> Build(ILoader loader)
        {
            return new ThreadSafeBidirectionalCache<T1, T2>(
                new Dictionary<T1, T2>(),
                new Dictionary<T2, T1>(),
                loader);
        }

        /// <summary>
        /// The comparer applies only to the direct map; the reverse map uses the default comparer
        /// of T2.
        /// </summary>
        public static ThreadSafeBidirectionalCache<T1, T2> BuildWithComparer(
            ILoader loader, IEqualityComparer<T1> comparer)
        {
            return new ThreadSafeBidirectionalCache<T1, T2>(
                new Dictionary<T1, T2>(comparer),
                new Dictionary<T2, T1>(),
                loader);
        }

        /// <summary>
        /// The given dictionaries are stored as they are, not copied, so the caller must stop using
        /// them afterwards. loader may be null.
        /// </summary>
        public static ThreadSafeBidirectionalCache<T1, T2> BuildWithContent(
       Dictionary<T1, T2> directCache, Dictionary<T2, T1> reverseCache, ILoader loader)
        {
            return new ThreadSafeBidirectionalCache<T1, T2>(directCache, reverseCache, loader);
        }

        /// <summary>
        /// A null loader gives false and leaves the content as it is.
        /// </summary>
        public bool UpdateContentIfNeeded()
        {
            lock (mSyncLock)
            {
                if (mLoader == null)
                    return false;

                return mLoader.UpdateContentIfNeeded(mDirectCache, mReverseCache);
            }
        }

        public bool TryGetDirect(T1 value1, out T2 value2)
        {
            lock (mSyncLock)
            {
                return mDirectCache.TryGetValue(value1, out value2);
            }
        }

        public bool TryGetReverse(T2 value2, out T1 value1)
        {
            lock (mSyncLock)
            {
                return mReverseCache.TryGetValue(value2, out value1);
            }
        }

        /// <summary>
        /// The reverse map is resized only when the direct map was. Both indexers overwrite
        /// existing entries for the same key.
        /// </summary>
        internal void Set(T1 value1, T2 value2)
        {
            lock (mSyncLock)
            {
                if (ResizeDictionary.ResizeIfFull(mDirectCache))
                    ResizeDictionary.ResizeIfFull(mReverseCache);

                mDirectCache[value1] = value2;
                mReverseCache[value2] = value1;
            }
        }

        /// <summary>
        /// Returns a snapshot of the direct values, in the direct dictionary's enumeration order.
        /// </summary>
        internal List<T2> GetAllDirectValues()
        {
            lock (mSyncLock)
            {
                return new List<T2>(mDirectCache.Values);
            }
        }

        internal bool ContainsDirectKey(T1 value1)
        {
            lock (mSyncLock)
            {
                return mDirectCache.ContainsKey(value1);
            }
        }

        internal bool ContainsReverseKey(T2 value2)
        {
            lock (mSyncLock)
            {
                return mReverseCache.ContainsKey(value2);
            }
        }

        private readonly ILoader mLoader;
        private Dictionary<T1, T2> mDirectCache;
        private Dictionary<T2, T1> mReverseCache;

        private readonly object mSyncLock = new object();
    }
}
