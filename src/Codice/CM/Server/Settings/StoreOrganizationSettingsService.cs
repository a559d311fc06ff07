/*
 * Holds one process-wide StoreOrganizationSettings instance, guarding every access with a single
 * lock. Initialize creates the instance once, using the server config folder when no organization
 * id provider is given and the cloud config folder otherwise. Get returns null until Initialize or
 * InitializeForTesting has run.
 */
namespace Codice.CM.Server.Settings
{
    public static class StoreOrganizationSettingsService
    {
        public static StoreOrganizationSettings Get()
        {
            lock (mSyncLock)
            {
                return mStoreOrganizationSettings;
            }
        }

        public static StoreOrganizationSettings Initialize(
            IGetOrganizationId getOrganizationId)
        {
            lock (mSyncLock)
            {
                // Later calls return the first instance and ignore their getOrganizationId
                // argument, even if it would pick a different folder.
                if (mStoreOrganizationSettings != null)
                    return mStoreOrganizationSettings;

                string folder = getOrganizationId == null ?
                    ServerPath.GetConfigFolder() :
                    Codice.CM.Server.Cloud.CloudConfigFolder.GetCloudConfigFolder();

                // Every store built here uses per-organization locks created under one fixed name.
                mStoreOrganizationSettings = new StoreOrganizationSettings(
                    folder, LockPerOrganization.Build("organizationsettings"));

                return mStoreOrganizationSettings;
            }
        }

        public static void InitializeForTesting(StoreOrganizationSettings store)
        {
            lock (mSyncLock)
            {
                // This replaces any existing instance without clearing its files.
                mStoreOrganizationSettings = store;
            }
        }

        public static void ResetForTesting()
        {
            lock (mSyncLock)
            {
                if (mStoreOrganizationSettings == null)
                    return;

                // The store's settings files are deleted before the reference is dropped, so the
                // next Initialize does not see them.
                mStoreOrganizationSettings.ClearForTesting();
                mStoreOrganizationSettings = null;
            }
        }

        private static StoreOrganizationSettings mStoreOrganizationSettings;
        private static object mSyncLock = new object();
    }
}
