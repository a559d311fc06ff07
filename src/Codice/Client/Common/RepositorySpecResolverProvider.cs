/*
 * Holds the process-wide IRepositorySpecResolver. It is created lazily as a
 * CachedRepositorySpecResolver wrapping the server-querying RepositorySpecResolver, and can be
 * replaced with Set. The invalidate and update methods only touch the cache when the current
 * instance is that cached type; otherwise they do nothing.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class RepositorySpecResolverProvider
    {
        public static IRepositorySpecResolver Get()
        {
            // Double-checked locking: the unlocked check serves the common case, and the second
            // check inside the lock stops two racing threads from both creating an instance.
            if (mInstance != null)
                return mInstance;

            lock (mSyncLock)
            {
                if (mInstance != null)
                    return mInstance;

                mInstance = new CachedRepositorySpecResolver(new RepositorySpecResolver());
                return mInstance;
            }
        }

        public static void Set(IRepositorySpecResolver resolver)
        {
            lock (mSyncLock)
            {
                mInstance = resolver;
            }
        }

        public static void Invalidate()
        {
            lock (mSyncLock)
            {
                // If Set has installed a non-cached resolver, there is no cache to clear and the
                // call returns quietly.
                CachedRepositorySpecResolver cachedResolver = mInstance as CachedRepositorySpecResolver;
                if (cachedResolver == null)
                    return;

                cachedResolver.ClearCache();
            }
        }

        public static void InvalidateRepository(RepositoryInfo repInfo)
        {
            lock (mSyncLock)
            {
                CachedRepositorySpecResolver cachedResolver = mInstance as CachedRepositorySpecResolver;
                if (cachedResolver == null)
                    return;

                cachedResolver.Remove(repInfo);
            }
        }

        public static void InvalidateRepositoryByServerAndRepId(
            string server, RepId repId)
        {
            lock (mSyncLock)
            {
                CachedRepositorySpecResolver cachedResolver = mInstance as CachedRepositorySpecResolver;
                if (cachedResolver == null)
                    return;

                cachedResolver.RemoveByServerAndRepId(server, repId);
            }
        }

        public static void UpdateRepository(RepositoryInfo repInfo)
        {
            // Unlike the invalidation methods, this goes through Get(), so it creates the default
            // cached resolver if none exists yet, and it writes outside mSyncLock.
            CachedRepositorySpecResolver cachedResolver = Get() as CachedRepositorySpecResolver;
            if (cachedResolver == null)
                return;

            cachedResolver.Set(repInfo);
        }

        static object mSyncLock = new object();
        static IRepositorySpecResolver mInstance = null;
    }
}
