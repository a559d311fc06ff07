/*
 * Holds the process-wide LockItemsManager and decides how each organization's locked items are
 * guarded and stored. Initialize builds the manager once under mSyncLock. It picks a
 * per-organization lock builder from the server configuration: an in-memory lock for a
 * single-instance server, or a lock file in the share folder for a multi-instance one. When the
 * manager asks a builder for an organization, the builder also resolves that organization's legacy
 * locks file and smart locks directory. GetLockManager returns null until Initialize has run, and
 * again after ResetForTesting.
 */
using System.IO;

using Codice.CM.Server.Cloud;
using Codice.Utils;

namespace Codice.CM.Server
{
    public static class LockManagerFactory
    {
        public static LockItemsManager GetLockManager()
        {
            lock (mSyncLock)
            {
                return mLockItemsManager;
            }
        }

        public static void ResetForTesting()
        {
            lock (mSyncLock)
            {
                mLockItemsManager = null;
            }
        }

        internal static void Initialize(
            ISmartLocksEnabledForOrganization smartLocksEnabledForOrganization)
        {
            lock (mSyncLock)
            {
                // A second call keeps the first manager and ignores its argument, so the
                // smart-locks policy passed first stays in effect until ResetForTesting clears the
                // field.
                if (mLockItemsManager != null)
                    return;

                LockItemsManager.IBuildOrganizationLock organizationLockBuilder;

                if (!ServerConf.Get().IsMultiInstanceServer())
                    organizationLockBuilder = SingleInstanceOrganizationLock.Build();
                else
                    organizationLockBuilder = new MultiInstanceOrganizationLock(ShareFolder.Get());

                mLockItemsManager = new LockItemsManager(
                    organizationLockBuilder, smartLocksEnabledForOrganization);
            }
        }

        /// <summary>
        /// Used when the configuration marks the server as multi-instance: each organization gets a
        /// MultiInstanceLock on a path built from the share folder, the organization id and the
        /// exclusivelock file name.
        /// </summary>
        public class MultiInstanceOrganizationLock :
            LockItemsManager.IBuildOrganizationLock
        {
            public MultiInstanceOrganizationLock(ShareFolder shareFolder)
            {
                mShareFolder = shareFolder;
            }

            LockItemsManager.OrganizationLockedItems
                LockItemsManager.IBuildOrganizationLock.Build(uint orgId)
            {
                return new LockItemsManager.OrganizationLockedItems(
                    new MultiInstanceLock(
                        mShareFolder.GetOrganizationLockPathForObject(
                            orgId, LOCK_FILE_NAME)),
                    GetLocksFilePath(orgId, LocksStorage.LegacyFormat.LOCKS_STORAGE_FILE),
                    GetLocksFilePath(orgId, LocksStorage.SmartLockFormat.LOCKS_STORAGE_DIRECTORY));
            }

            private string GetLocksFilePath(
                uint orgId,
                string fileName)
            {
                // Organization 0 keeps its storage under the share folder's server data path; any
                // other id, for example 42, resolves through CloudConfigFolder to a
                // per-organization path.
                if (orgId == 0)
                    return mShareFolder.GetServerDataPath(fileName);

                return CloudConfigFolder.GetOrganizationFilePath(orgId, fileName);
            }

            private readonly ShareFolder mShareFolder;

            private const string LOCK_FILE_NAME = "exclusivelock";
        }

        /// <summary>
        /// Used for a single-instance server: each organization gets a fresh StandardMemoryLock,
        /// and storage paths are rooted at the server path, which Build takes from ServerPath and
        /// BuildForTesting from its argument.
        /// </summary>
        public class SingleInstanceOrganizationLock :
            LockItemsManager.IBuildOrganizationLock
        {
            internal static SingleInstanceOrganizationLock Build()
            {
                return new SingleInstanceOrganizationLock(
                    ServerPath.Get());
            }

            public static SingleInstanceOrganizationLock BuildForTesting(
                string serverPath)
            {
                return new SingleInstanceOrganizationLock(serverPath);
            }

            LockItemsManager.OrganizationLockedItems
                LockItemsManager.IBuildOrganizationLock.Build(uint orgId)
            {
                return new LockItemsManager.OrganizationLockedItems(
                    new StandardMemoryLock(),
                    GetLocksFileStorage(orgId, LocksStorage.LegacyFormat.LOCKS_STORAGE_FILE),
                    GetLocksFileStorage(orgId, LocksStorage.SmartLockFormat.LOCKS_STORAGE_DIRECTORY));
            }

            private string GetLocksFileStorage(
                uint orgId,
                string fileName)
            {
                // For organization 0 the legacy file becomes serverPath/plastic.currentlocks and
                // the smart locks location serverPath/smartlocks; other ids go through
                // CloudConfigFolder.
                if (orgId == 0)
                    return Path.Combine(mServerPath, fileName);

                return CloudConfigFolder.GetOrganizationFilePath(orgId, fileName);
            }

            private SingleInstanceOrganizationLock(string serverPath)
            {
                mServerPath = serverPath;
            }

            private readonly string mServerPath;
        }

        /// <summary>
        /// Guards every read and write of mLockItemsManager, including the check-then-create in
        /// Initialize.
        /// </summary>
        private static object mSyncLock = new object();

        private static LockItemsManager mLockItemsManager;
    }
}
