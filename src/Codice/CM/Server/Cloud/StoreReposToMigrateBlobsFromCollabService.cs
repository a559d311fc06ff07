/*
 * Holds one process-wide StoreReposToMigrateBlobsFromCollab instance. Set replaces it and Get
 * returns it, both under the same lock. Get returns null until Set has been called.
 */
using System.Collections.Concurrent;

using DatalayerFs.Cloud;

namespace Codice.CM.Server.Cloud
{
    public static class StoreReposToMigrateBlobsFromCollabService
    {
        public static void Set (StoreReposToMigrateBlobsFromCollab storeReposToMigrate)
        {
            lock (mLock)
            {
                mInstance = storeReposToMigrate;
            }
        }

        public static StoreReposToMigrateBlobsFromCollab Get ()
        {
            lock (mLock)
            {
                return mInstance;
            }
        }

        static readonly object mLock = new();
        static StoreReposToMigrateBlobsFromCollab mInstance = null;
    }
}
