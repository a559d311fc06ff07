/*
 * Holds one process-wide LockRuleStorage. The first Initialize call creates it and Get returns it,
 * or null before Initialize.
 */
namespace Codice.CM.Server.Lock
{
    public static class StoreLockRulesService
    {
        public static LockRuleStorage Get()
        {
            lock (mSyncLock)
            {
                return mStorage;
            }
        }

        public static void Initialize(IGetOrganizationId getOrganizationId)
        {
            lock (mSyncLock)
            {
                if (mStorage != null)
                    return;

                // A null organization provider selects the server config folder; otherwise the
                // cloud config folder is used.
                string configFolder = getOrganizationId == null
                    ? ServerPath.GetConfigFolder()
                    : Codice.CM.Server.Cloud.CloudConfigFolder.GetCloudConfigFolder();

                mStorage = new LockRuleStorage(
                        configFolder,
                        LockPerOrganization.Build("lockrules"));
            }
        }

        /// <summary>
        /// Deletes the stored rule files and drops the instance so that Initialize builds a new
        /// one.
        /// </summary>
        public static void ResetForTesting()
        {
            lock (mSyncLock)
            {
                if (mStorage == null)
                    return;

                mStorage.ClearForTesting();
                mStorage = null;
            }
        }

        static LockRuleStorage mStorage;
        static object mSyncLock = new object();
    }
}
