/*
 * Keeps one process-wide StoreNetworkAllowList, set by Initialize and returned by GetInstance,
 * both under the same lock. GetInstance returns null until Initialize has run.
 */
namespace Codice.CM.Server.AllowList
{
    public static class StoreNetworkAllowListService
    {
        public static void Initialize(StoreNetworkAllowList instance)
        {
            lock (mSyncLock)
            {
                mInstance = instance;
            }
        }

        public static StoreNetworkAllowList GetInstance()
        {
            lock (mSyncLock)
            {
                return mInstance;
            }
        }

        static readonly object mSyncLock = new object();
        static StoreNetworkAllowList mInstance;
    }
}
