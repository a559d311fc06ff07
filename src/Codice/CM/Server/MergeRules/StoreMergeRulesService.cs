/*
 * Holds the single merge-rule store for the process. Get returns null until Initialize or
 * SetForTesting has run. Initialize builds a StoreMergeRulesLocally over the server config folder
 * when no organization resolver is given, and over the cloud config folder otherwise. Each
 * organization's files are guarded by the "mergerules" lock set.
 */
using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.MergeRules
{
    public static class StoreMergeRulesService
    {
        public static IStoreMergeRules Get()
        {
            lock (mSyncLock)
            {
                return mStoreMergeRules;
            }
        }

        public static void SetForTesting(IStoreMergeRules storeMergeRules)
        {
            lock (mSyncLock)
            {
                mStoreMergeRules = storeMergeRules;
            }
        }

        public static void ResetForTesting()
        {
            lock (mSyncLock)
            {
                mStoreMergeRules = null;
            }
        }

        public static void Initialize(IGetOrganizationId getOrganizationId)
        {
            lock (mSyncLock)
            {
                // Once a store exists, later Initialize calls do nothing, including after
                // SetForTesting.
                if (mStoreMergeRules != null)
                    return;

                string configFolder = getOrganizationId == null
                    ? ServerPath.GetConfigFolder()
                    : CloudConfigFolder.GetCloudConfigFolder();

                mStoreMergeRules = new StoreMergeRulesLocally(
                    configFolder, getOrganizationId, LockPerOrganization.Build("mergerules"));
            }
        }

        static IStoreMergeRules mStoreMergeRules;
        static object mSyncLock = new object();
    }
}
