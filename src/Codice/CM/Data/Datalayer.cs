/*
 * Holds the single process-wide FsDatalayer in a volatile static field and hands it to the rest of
 * the server. Every factory class below obtains its stores and queries through Datalayer.Fs().
 * Initialize and SetDatalayerParameters build the instance from the fs configuration file. Reload
 * swaps the instance while a flag makes Fs() throw. The testing helpers rebuild it from a given
 * FsConf. Fs() throws while no instance exists or while a reload is running, so Initialize must
 * run before any factory is used. Several factories also check server configuration first and
 * throw when their feature is disabled.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data.Security;
using Codice.CM.Server;

using DatalayerFs;

namespace Codice.CM.Data
{
    public static class Datalayer
    {
        public static void Initialize(IActiveAlertChannel activeAlertChannel)
        {
            mFsDatalayer = FsDatalayer.BuildFromFsConf(ServerConf.Get().GetFsConfFilePath(), activeAlertChannel);
        }

        public static void Reload(IActiveAlertChannel activeAlertChannel)
        {
            // Set first so that concurrent Fs() callers get the "being reconfigured" error instead
            // of a half-closed instance. The finally block clears it even when parsing or building
            // throws.
            mReloadingDatalayer = true;

            try
            {
                FsDatalayer previousDatalayer = mFsDatalayer;

                string conf = ServerConf.Get().GetFsConfFilePath();
                // If parsing fails, the old instance is still in place and remains usable once the
                // flag is cleared.
                FsConf fsConf = FsConfParser.ParseFile(conf, DefaultJetStorageDirectoryPath.Get());

                // Computed from the new configuration before the old instance is torn down,
                // because the comparison needs the old instance.
                bool bChangingConnection = previousDatalayer != null && previousDatalayer.WillConnectionChange(fsConf);

                // Cleared before closing, so direct readers of the field such as
                // CloseAllConnections see null and return. If Build below throws, the field stays
                // null, and Fs() reports "Jet is not initialized".
                mFsDatalayer = null;

                if (previousDatalayer != null)
                    previousDatalayer.CloseAllFiles();

                if (previousDatalayer != null)
                    previousDatalayer.ResetCaches();

                // Cached permissions are dropped for all organizations only when the connection
                // changes. A reload that keeps the same connection keeps them.
                if (bChangingConnection)
                    SecurityManager.CheckPerm.PermissionCache.ClearAllOrganizations();

                mFsDatalayer = FsDatalayer.Build(fsConf, activeAlertChannel);
            }
            finally
            {
                mReloadingDatalayer = false;
            }
        }

        public static void ResetDatalayerFsCachesForTesting()
        {
            // The volatile field is copied once, so the null check and the call use the same
            // instance even if another thread swaps it.
            FsDatalayer fsDatalayer = mFsDatalayer;

            if (fsDatalayer == null)
                return;

            fsDatalayer.ResetCaches();
        }

        public static void InitializeForTesting(FsConf fsConf)
        {
            FsDatalayer fsDatalayer = mFsDatalayer;

            // The old instance's files are closed before it is replaced. A null field is accepted
            // here, unlike UpdateFsConfigurationForTesting.
            if (fsDatalayer != null)
                fsDatalayer.CloseAllFiles();

            mFsDatalayer = FsDatalayer.Build(fsConf, SilentActiveAlertChannel.Instance);
        }

        public static void UpdateFsConfigurationForTesting(FsConf conf)
        {
            // Goes through Fs(), so it throws if nothing is initialized or a reload is running.
            Fs().CloseAllFiles();
            mFsDatalayer = FsDatalayer.Build(conf, SilentActiveAlertChannel.Instance);
        }

        public static FsConf GetFsConfigurationForTesting()
        {
            // Returns the live FsConf object of the current instance, so changes to it affect that
            // instance's configuration object directly.
            return Fs().FsConf;
        }

        public static void ResetSequencerForTesting()
        {
            FsDatalayer fsDatalayer = mFsDatalayer;

            if (fsDatalayer == null)
                return;

            fsDatalayer.ResetSequencerForTesting();
        }

        public static void CheckCommentLimit(string comment)
        {
            Fs().CheckCommentLimit(comment);
        }

        /// <summary>
        /// Returns 0 without consulting the datalayer or its configuration.
        /// </summary>
        public static int GetCommentLimit()
        {
            return 0;
        }

        public static void SetDatalayerParameters(
            string path,
            string prefix,
            string suffix,
            IActiveAlertChannel activeAlertChannel)
        {
            // A null or empty path falls back to the default storage directory. Relative paths are
            // resolved against the current directory by GetFullPath.
            if (string.IsNullOrEmpty(path))
                path = DefaultJetStorageDirectoryPath.Get();

            FsConf fsConf = FsConfParser.ParseFile(
                ServerConf.Get().GetFsConfFilePath(),
                System.IO.Path.GetFullPath(path),
                prefix,
                suffix);

            FsDatalayer fsDatalayer = mFsDatalayer;
            if (fsDatalayer != null)
                fsDatalayer.CloseAllFiles();

            mFsDatalayer = FsDatalayer.Build(fsConf, activeAlertChannel);
        }

        public static DatalayerFs.Testing.TestOperationsExecutor GetTestOperationsExecutor()
        {
            return Fs().GetTestOperationsExecutor();
        }

        /// <summary>
        /// Both the reload flag and a missing instance make this throw. The flag is checked first,
        /// so during a reload callers always get the reconfiguration message.
        /// </summary>
        internal static FsDatalayer Fs()
        {
            if (mReloadingDatalayer)
                throw new Exception("Datalayer is being reconfigured now");

            FsDatalayer dl = mFsDatalayer;
            if (dl == null)
                throw new Exception("Jet is not initialized");

            return dl;
        }

        /// <summary>
        /// Ignores the reload flag, so it can report false during a reload.
        /// </summary>
        internal static bool IsInitializedForTesting()
        {
            return mFsDatalayer != null;
        }

        public static void EnableDeleteReposOnScheduleForTesting(bool bRunDeletionAfterScheduling)
        {
            // Reads the field directly, so this ignores the reload flag but still throws when
            // nothing is initialized.
            FsDatalayer dl = mFsDatalayer;
            if (dl == null)
                throw new Exception("Jet is not initialized");

            // The current instance's FsConf object is changed in place and then used to build a
            // replacement instance.
            FsConf fsConf = dl.FsConf;
            fsConf.DeleteReposOnSchedule = true;

            if (bRunDeletionAfterScheduling)
                fsConf.DeleteReposOnSchedule_GracePeriodDays = -9127;

            UpdateFsConfigurationForTesting(fsConf);
        }

        /// <summary>
        /// Does nothing when the datalayer was never initialized or is mid-reload.
        /// </summary>
        public static void CloseAllConnections()
        {
            FsDatalayer dl = mFsDatalayer;
            if (dl == null)
                return;

            dl.CloseAllFiles();
        }

        public static void CleanIncompleteTransactions()
        {
            // Skipped entirely on multi-instance servers, and also when there is no instance.
            if (ServerConf.Get().IsMultiInstanceServer())
                return;

            FsDatalayer dl = mFsDatalayer;
            if (dl == null)
                return;

            dl.CleanIncompleteExplicitTransactions();
        }

        public static void RegisterExplicitTransaction(
            uint orgId, RepId repId, Guid trId, int timeoutInMs)
        {
            Fs().RegisterExplicitTransaction(orgId, repId, trId, timeoutInMs);
        }

        public static void RegisterTransactionPendingToFinish(Guid trId)
        {
            Fs().RegisterTransactionPendingToFinish(trId);
        }

        /// <summary>
        /// Volatile so that threads calling Fs() see the latest instance and reload flag written by
        /// Reload.
        /// </summary>
        static volatile FsDatalayer mFsDatalayer = null;
        static volatile bool mReloadingDatalayer = false;
    }

    /// <summary>
    /// Each accessor fetches the current instance on every call, so it throws while uninitialized
    /// or reloading. After a reload it returns stores of the new instance.
    /// </summary>
    public static class DataStoreFactory
    {
        public static IDataStore Get()
        {
            return Datalayer.Fs().GetDataStore();
        }

        public static IBlockDataStore GetBlockStore()
        {
            return Datalayer.Fs().GetBlockStore();
        }

        public static IBlobStore GetBlobStore()
        {
            return Datalayer.Fs().GetBlobStore();
        }

        public static IAclStore GetAclStore()
        {
            return Datalayer.Fs().GetAclStore();
        }

        public static IOwnerStore GetOwnerStore()
        {
            return Datalayer.Fs().GetOwnerStore();
        }

        public static ISeidStore GetSeidStore()
        {
            return Datalayer.Fs().GetSeidStore();
        }

        public static ISecuredPathStore GetSecuredPathStore()
        {
            return Datalayer.Fs().GetSecuredPathStore();
        }

        public static ISecuredItemStore GetSecuredItemStore()
        {
            return Datalayer.Fs().GetSecuredItemStore();
        }
    }

    public static class DataQueryFactory
    {
        public static IDataQuery Get()
        {
            return Datalayer.Fs().GetDataQuery();
        }

        public static IBlobQuery GetBlobQuery()
        {
            return Datalayer.Fs().GetBlobQuery();
        }

        public static IAclQuery GetAclQuery()
        {
            return Datalayer.Fs().GetAclQuery();
        }

        public static IOwnerQuery GetOwnerQuery()
        {
            return Datalayer.Fs().GetOwnerQuery();
        }

        public static ISeidQuery GetSeidQuery()
        {
            return Datalayer.Fs().GetSeidQuery();
        }

        public static ISecuredPathQuery GetSecuredPathQuery()
        {
            return Datalayer.Fs().GetSecuredPathQuery();
        }

        public static ISecuredItemQuery GetSecuredItemQuery()
        {
            return Datalayer.Fs().GetSecuredItemQuery();
        }
    }

    public static class ReplicatorQueryFactory
    {
        public static Replication.IReplicatorQuery GetReplicatorQuery()
        {
            return Datalayer.Fs().GetReplicatorQuery();
        }

        public static Replication.IClonerQuery GetClonerQuery()
        {
            return Datalayer.Fs().GetClonerQuery();
        }

        public static Replication.IBackendTreesFetcher GetChangesetTreeReplicator()
        {
            return Datalayer.Fs().GetChangesetTreeReplicator();
        }
    }

    public static class DatabaseInfoFactory
    {
        public static IDatabaseInfo Get()
        {
            return Datalayer.Fs().GetDatabaseInfo();
        }
    }

    public static class SeidActivatorFactory
    {
        public static ISeidActivator Get()
        {
            return Datalayer.Fs().GetSeidActivator();
        }
    }

    public static class RepositoryStoreFactory
    {
        public static IRepositoryStore Get()
        {
            return Datalayer.Fs().GetRepositoryStore();
        }
    }

    public static class RepositoryQueryFactory
    {
        public static IRepositoryQuery Get()
        {
            return Datalayer.Fs().GetRepositoryQuery();
        }
    }

    public static class UpgradeManagerFactory
    {
        public static IUpgradeManager Get()
        {
            return Datalayer.Fs().GetUpgradeManager();
        }
    }

    public static class PurgeStoreFactory
    {
        public static IPurgeStore Get()
        {
            // The configuration check runs before Fs(), so a disabled purge is reported even when
            // the datalayer is not initialized.
            if (!ServerConf.Get().IsPurgeEnabled())
                throw new NotSupportedException("Purge is not available on this server");

            return Datalayer.Fs().GetPurgeStore();
        }
    }

    public static class PurgeQueryFactory
    {
        public static IPurgeQuery Get()
        {
            if (!ServerConf.Get().IsPurgeEnabled())
                throw new NotSupportedException("Purge is not available on this server");

            return Datalayer.Fs().GetPurgeQuery();
        }
    }

    public static class WorkspaceStoreFactory
    {
        public static IWorkspaceStore Get()
        {
            // The store is available when either workspaces or workbenches are enabled; it throws
            // only when both are disabled.
            if (!ServerConf.Get().AreWorkspacesEnabled() &&
                !ServerConf.Get().AreWorkbenchesEnabled())
                    throw new NotSupportedException("Workspaces are not available on this server");

            return Datalayer.Fs().GetWorkspaceStore();
        }
    }

    public static class WorkspaceQueryFactory
    {
        public static IWorkspaceQuery Get()
        {
            if (!ServerConf.Get().AreWorkspacesEnabled() &&
                !ServerConf.Get().AreWorkbenchesEnabled())
                    throw new NotSupportedException("Workspaces are not available on this server");

            return Datalayer.Fs().GetWorkspaceQuery();
        }
    }

    public static class AccessTokenStoreFactory
    {
        public static IAccessTokenStore Get()
        {
            // Missing settings count as disabled.
            AccessTokensSettings settings = ServerConf.Get().GetAccessTokenSettings();
            if (settings == null || !settings.Enabled)
                throw new CmException("ACCESS_TOKENS_NOT_ENABLED");

            return Datalayer.Fs().GetAccessTokenStore();
        }
    }

    public static class AccessTokenQueryFactory
    {
        public static IAccessTokenQuery Get()
        {
            AccessTokensSettings settings = ServerConf.Get().GetAccessTokenSettings();
            if (settings == null || !settings.Enabled)
                throw new CmException("ACCESS_TOKENS_NOT_ENABLED");

            return Datalayer.Fs().GetAccessTokenQuery();
        }
    }

    public static class SubscriptionStoreFactory
    {
        public static ISubscriptionStore Get()
        {
            return Datalayer.Fs().GetSubscriptionStore();
        }
    }

    public static class SubscriptionQueryFactory
    {
        public static ISubscriptionQuery Get()
        {
            return Datalayer.Fs().GetSubscriptionQuery();
        }
    }

    public static class StorageCleaner
    {
        public static void CleanDatalayerFs(IActiveAlertChannel activeAlertChannel)
        {
            // Clean requires an initialized, non-reloading instance. Initialize then builds a
            // fresh instance from the configuration file.
            Datalayer.Fs().Clean();
            Datalayer.Initialize(activeAlertChannel);
        }
    }
}
