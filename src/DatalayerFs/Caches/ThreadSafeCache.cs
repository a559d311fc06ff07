/*
 * A single dictionary guarded by one private lock, with an optional loader that fills or extends
 * it in place. UpdateContentIfNeeded calls the loader under that lock, so a load never overlaps a
 * read or write. Set grows the dictionary first through ResizeDictionary, and
 * EnsureCapacityForAdding lets callers pre-size it for a batch of adds. Key and value listings are
 * copies taken under the lock.
 */
using System.Collections.Generic;
using Codice.Utils;

namespace DatalayerFs.Caches
{
    public class ThreadSafeCache<T1, T2> : IUpdateCacheContent
    {
        /// <summary>
        /// The loader changes the given dictionary directly and reports whether it did anything.
        /// </summary>
        public interface ILoader
        {
            bool UpdateContentIfNeeded(Dictionary<T1, T2> cache);
        }

        private ThreadSafeCache(Dictionary<T1, T2> cache, ILoader loader)
        {
            mCache = cache;
            mLoader = loader;
        }

        /// <summary>
        /// Starts empty, so content appears only after UpdateContentIfNeeded or Set.
        /// </summary>
        public static ThreadSafeCache<T1, T2> Build(ILoader loader)
        {
            return new ThreadSafeCache<T1, T2>(
                new Dictionary<T1, T2>(),
                loader);
        }

        public static ThreadSafeCache<T1, T2> BuildWithComparer(
            ILoader loader, IEqualityComparer<T1> comparer)
        {
            return new ThreadSafeCache<T1, T2>(
                new Dictionary<T1, T2>(comparer),
                loader);
        }

        /// <summary>
        /// With no loader this returns false and leaves the content untouched.
        /// </summary>
        public bool UpdateContentIfNeeded()
        {
            lock (mSyncLock)
            {
                if (mLoader == null)
                    return false;

                return mLoader.UpdateContentIfNeeded(mCache);
            }
        }

        /// <summary>
        /// The indexer replaces any value already stored for key.
        /// </summary>
        internal void Set(T1 key, T2 value)
        {
            lock (mSyncLock)
            {
                ResizeDictionary.ResizeIfFull(mCache);

                mCache[key] = value;
            }
        }

        public bool TryGet(T1 key, out T2 value)
        {
            lock (mSyncLock)
            {
                return mCache.TryGetValue(key, out value);
            }
        }

        public void Remove(T1 key)
        {
            lock (mSyncLock)
            {
                mCache.Remove(key);
            }
        }

        public bool Contains(T1 key)
        {
            lock (mSyncLock)
            {
                return mCache.ContainsKey(key);
            }
        }

        /// <summary>
        /// Returns snapshot lists, so later changes to the cache do not affect what the caller
        /// holds.
        /// </summary>
        internal List<T2> GetAllValues()
        {
            lock (mSyncLock)
            {
                return new List<T2>(mCache.Values);
            }
        }

        internal IList<T1> GetAllKeys()
        {
            lock (mSyncLock)
            {
                return new List<T1>(mCache.Keys);
            }
        }

        internal bool IsEmpty()
        {
            lock (mSyncLock)
            {
                return mCache.Keys.Count == 0;
            }
        }

        /// <summary>
        /// Pre-sizes for numNewEntries adds, so a batch of Set calls does not resize one at a time.
        /// </summary>
        internal void EnsureCapacityForAdding(int numNewEntries)
        {
            lock (mSyncLock)
            {
                ResizeDictionary.ResizeIfNeededForAdding(
                    numNewEntries,
                    mCache);
            }
        }

        private readonly ILoader mLoader;
        private Dictionary<T1, T2> mCache;

        private object mSyncLock = new object();
    }
}
