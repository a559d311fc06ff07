/*
 * Builds and owns the filesystem-backed data layer and hands out the store and query objects that
 * read and write it. Build publishes the share folder, creates the storage files and runs the
 * constructor, which wires the shared caches, locks, cloud capabilities, throttles and background
 * workers according to the configuration; Initialize then starts the schedulers and registers the
 * transaction component. Each Get* method returns a new object wired to this shared state, but
 * when caches are disabled it builds throwaway caches for that call instead. Whether a write cache
 * path is configured decides between cloud and local blob handling. CloseAllFiles tears everything
 * down in a fixed order and closes the storage files last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DatalayerFs { public partial class FsDatalayer {
    /// <summary>
    /// Configuration kept for the instance's lifetime; EnableCaches and the cloud cache paths are
    /// read again on every factory call to choose which variant to build.
    /// </summary>
    readonly FsConf mFsConf;
    readonly StorageFiles mStorageFiles;
    readonly Codice.CM.Server.ShareFolder mShareFolder;
    /// <summary>
    /// Explicit transactions rooted at the storage base directory, shared by every store, DataQuery
    /// and TransactionOperations.
    /// </summary>
    readonly DatalayerFs.Transactions.ExplicitTransactions mTransactions;
    readonly TransactionOperations mTransactionOperations;
    /// <summary>
    /// Not readonly because ResetSequencerForTesting replaces it; stores built before a reset keep
    /// the previous sequencer.
    /// </summary>
    ISequences mSequences;
    readonly DatalayerFs.Caches.SeidCache mSeidCache;
    readonly SeidActivator mSeidActivator;
    readonly DatalayerFs.Caches.AclCache mAclCache;
    readonly DatalayerFs.Caches.AclIdCache mAclIdCache;
    readonly DatalayerFs.Caches.ItemNameCache mItemNameCache;
    /// <summary>
    /// Set only when caches are enabled and purge is enabled in the server configuration; otherwise
    /// it stays null.
    /// </summary>
    readonly DatalayerFs.Caches.PurgeExtensionCache mPurgeExtensionCache;
    /// <summary>
    /// This cache and the next three stay null when caches are disabled; the factory methods then
    /// build private instances for each call.
    /// </summary>
    readonly DatalayerFs.Caches.ChildItemIndexCache mChildItemIndexCache;
    readonly DatalayerFs.Caches.RevisionIndexCache mRevisionIndexCache;
    readonly DatalayerFs.Caches.BlobIndexCache mBlobIndexCache;
    /// <summary>
    /// These three wrappers are always created, but the cache inside each one is null when its
    /// feature (workspaces or workbenches, or the storage API) is off.
    /// </summary>
    readonly GetWorkspaceUvcsBlobMappingCache mGetWorkspaceUvcsBlobMappingCache;
    readonly GetWorkspaceGitLfsRevisionsCache mGetWorkspaceGitLfsRevisionsCache;
    readonly GetBlobReferenceCache mGetBlobReferenceCache;
    readonly DatalayerFs.Caches.TreeCache mTreeCache;
    readonly DatalayerFs.Caches.RepositoryTypeCache mRepositoryTypeCache;
    /// <summary>
    /// Created at field initialization so it exists before the constructor hands it to the
    /// retention scheduler; Initialize starts it and CloseAllFiles stops it.
    /// </summary>
    readonly DatalayerFs.WritingActivity.RegisterWritingActivity mRegisterWritingActivity =
        new DatalayerFs.WritingActivity.RegisterWritingActivity();
    /// <summary>
    /// Container that every shared cache registers with; ResetCaches, CleanCachesNotUsedSince and
    /// the auto-clean worker act on it, so they never reach the per-call containers built when
    /// caches are disabled.
    /// </summary>
    readonly DatalayerFs.Caches.CachesContainer mCachesContainer;
    readonly int mMaxCachedTrees;
    /// <summary>
    /// Per-organization lock that is passed to every store able to create seids; on a
    /// multi-instance server it is built over the share folder.
    /// </summary>
    readonly Codice.CM.Server.ILockPerOrganization mSeidCreationLock;
    readonly UvcsConnectionLock mUvcsConnectionLock;
    /// <summary>
    /// Exists only when MaxCachesSizeInGb is greater than zero.
    /// </summary>
    readonly DatalayerFs.Caches.AutoCleanCachesContainer mAutoCleanCaches;
    /// <summary>
    /// This field and the three recyclers below are filled through out parameters only when a read
    /// cache path is configured; otherwise they stay null and GetLruCache returns null.
    /// </summary>
    readonly Codice.CM.PlasticCacheServer.ProxyLeastRecentlyUsed mLru;
    /// <summary>
    /// Not readonly because StopDeleteRepoScheduler clears it after stopping it.
    /// </summary>
    DatalayerFs.ReposDeletion.DeleteReposScheduler mDeleteReposScheduler;
    readonly DatalayerFs.WorkspaceRetention.WorkspaceRetentionScheduler mWorkspaceRententionScheduler;
    /// <summary>
    /// Not readonly for the same reason: StopBackupScheduler clears it.
    /// </summary>
    DatalayerFs.Backup.Scheduler.BackupScheduler mBackupScheduler;
    readonly Codice.CM.PlasticCacheServer.Proxy mProxy;
    readonly Codice.CM.PlasticCacheServer.AutoSaveStoreProxyLeastRecentlyUsed mAutoSaveLru;
    readonly Codice.CM.PlasticCacheServer.AutoCleanCacheContent mAutoCleanCache;
    readonly Codice.CM.PlasticCacheServer.AutoRefreshProxyLeastRecentlyUsedFromDisk mAutoRefreshLru;
    /// <summary>
    /// Started only when a write cache path is configured.
    /// </summary>
    readonly DatalayerFs.Cloud.UploadWriteCacheToCloud mUploadWriteCacheToCloud;
    /// <summary>
    /// Non-null only when the cloud provider supplies a delete capability; several factories check
    /// it to pick the cloud deletion variant.
    /// </summary>
    readonly DatalayerFs.Cloud.DeleteBlobsFromCloud mDeleteBlobsFromCloud;
    readonly DatalayerFs.Cloud.IDownloadFromCloud mDownloadFromCloud;
    readonly DatalayerFs.Cloud.ICleanupOrphanBlobsFromCloud mCleanupOrphanBlobsFromCloud;
    readonly DatalayerFs.Cloud.DownloadFromUvcs mDownloadFromUvcs;
    readonly System.Func<string, uint, Codice.CM.Common.RepId, string> mCalculateOrgIdRepIdPrefix;
    /// <summary>
    /// HTTP clients owned by this instance; the list is also handed to
    /// BuildCloudProviderCapabilities, and every client in it is disposed at the end of
    /// CloseAllFiles.
    /// </summary>
    readonly List<HttpClient> mHttpClients = new List<HttpClient>();
    readonly DatalayerFs.Cloud.IExistOnCloud mExistOnCloud;
    readonly DatalayerFs.Cloud.IGetSizeOnCloud mSizeOnCloud;
    readonly IDisposable mDisposableCloudClient;
    /// <summary>
    /// These six throttles are built only when some cloud provider setting is non-empty; otherwise
    /// they stay null, which is why CloseAllFiles checks each one.
    /// </summary>
    readonly Codice.CM.Server.Throttle mCloudGlobalBlobThrottle;
    readonly Codice.CM.Server.Throttle mCloudUploadBlobThrottle;
    readonly Codice.CM.Server.Throttle mCloudDownloadBlobThrottle;
    readonly Codice.CM.Server.Throttle mCloudDeleteBlobThrottle;
    readonly Codice.CM.Server.Throttle mCloudExistBlobThrottle;
    readonly Codice.CM.Server.Throttle mCloudMigrateBlobThrottle;
    /// <summary>
    /// Built only when workspaces or workbenches are enabled.
    /// </summary>
    readonly Codice.CM.Server.Throttle mWorkspaceGitLfsHydrationThrottle;
    /// <summary>
    /// Both purge queues exist only when purge is enabled; PurgeStore receives null otherwise.
    /// </summary>
    readonly DatalayerFs.Purge.PurgeQueue mPurgeCalculateRevisionsQueue;
    readonly DatalayerFs.Purge.PurgeQueue mPurgeRevisionsQueue;
    readonly Codice.CM.Server.IActiveAlertChannel mActiveAlertChannel;
    readonly Codice.CM.Server.IActiveAlertTopic mJetAlertTopic;
    /// <summary>
    /// Not readonly because SetGitLfsClientForTesting stops it and replaces it.
    /// </summary>
    HydrateWorkspaceGitLfsRevisions mHydrateWorkspaceGitLfs;

    /// <summary>
    /// Parses the configuration file, using the default storage directory as the fallback path, and
    /// delegates to Build.
    /// </summary>
    public static FsDatalayer BuildFromFsConf(
        string fsConfPath , Codice.CM.Server.IActiveAlertChannel activeAlertChannel
    ) {
        return Build(
            FsConfParser.ParseFile( fsConfPath , DefaultJetStorageDirectoryPath.Get() ) , activeAlertChannel );
    }

    /// <summary>
    /// Order matters: the share folder is built and published through the static setter before the
    /// storage files and caches that take it are created, and Initialize runs only after the
    /// constructor has created TransactionOperations, which it registers.
    /// </summary>
    public static FsDatalayer Build(
        FsConf config , Codice.CM.Server.IActiveAlertChannel activeAlertChannel
    ) {
        FsConfParser.LogConfiguration( config );

        Codice.CM.Server.ShareFolder shareFolder = Codice.CM.Server.ShareFolder.Build(
            config.BasePath , config.ShareBasePath , config.Prefix , config.Suffix );
        Codice.CM.Server.ShareFolder.Set( shareFolder );

        StorageFilePaths storageFilePaths = new StorageFilePaths(
            config.BasePath , config.BlobsPath , config.Prefix , config.Suffix );

        // One alert topic is shared by the storage files, the transactions and the workspace
        // objects.
        Codice.CM.Server.IActiveAlertTopic jetAlertTopic = activeAlertChannel.CreateTopic( "Jet metadata" );

        // The file mode comes from GetMemoryMappedStorageFileMode, so a multi-instance server
        // always gets MultiInstance whatever the high-performance flag says.
        StorageFiles storageFiles = new StorageFiles( storageFilePaths ,
            config.BlobDataFileMaxSize , GetMemoryMappedStorageFileMode( config ) , shareFolder ,
            config.UseOrganizations ,
            jetAlertTopic );

        DatalayerFs.Caches.CachesContainer cachesContainer = new DatalayerFs.Caches.CachesContainer();

        FsDatalayer fsDataLayer = new FsDatalayer(
            config , storageFiles , config.MaxCachedTrees , shareFolder ,
            cachesContainer , config.EnableCaches , activeAlertChannel , jetAlertTopic );

        // When the configuration sets this flag, fake blobs are enabled through a static switch
        // before Initialize starts any worker.
        if (config.Is50KusersTest)
        {
            mLog.DebugFormat("Enabled the fake blobs for the 50k users test.");
            DatalayerFs.Cloud.FakeBlobsFor50KUsersTest.Enable();
        }

        fsDataLayer.Initialize();

        return fsDataLayer;
    }

    /// <summary>
    /// The build order follows the dependencies: the seid cache comes before the activator and the
    /// ACL cache, the repository type cache before the three wrapper caches, the cloud capabilities
    /// before the write-cache uploader and the deleter, the deleter before the retention scheduler
    /// and purge, and the retention scheduler before TransactionOperations.
    /// </summary>
    FsDatalayer(
        FsConf fsConf ,
        StorageFiles storageFiles ,
        int maxCachedTrees ,
        Codice.CM.Server.ShareFolder shareFolder ,
        DatalayerFs.Caches.CachesContainer cachesContainer ,
        bool bEnableCaches ,
        Codice.CM.Server.IActiveAlertChannel activeAlertChannel ,
        Codice.CM.Server.IActiveAlertTopic jetAlertTopic ) {
        mFsConf = fsConf;
        mStorageFiles = storageFiles;
        mMaxCachedTrees = maxCachedTrees;
        mShareFolder = shareFolder;
        mCachesContainer = cachesContainer;
        mActiveAlertChannel = activeAlertChannel;
        mJetAlertTopic = jetAlertTopic;

        // Transactions live under the storage base directory and report to the shared alert topic.
        mTransactions = new DatalayerFs.Transactions.ExplicitTransactions(
            storageFiles.Paths.GetBaseDirectory() , jetAlertTopic);
        mTransactions.InitializeOldFinishedCleaner();

        // BuildSequences picks the multi-instance sequencer when the server is configured that
        // way.
        mSequences = BuildSequences( mStorageFiles );
        // Every cache built here takes the multi-instance flag from the server configuration, so
        // all of them agree on the instance mode.
        mSeidCache = DatalayerFs.Caches.SeidCache.Build(
            mStorageFiles , cachesContainer ,
            Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

        mSeidActivator = new SeidActivator( mStorageFiles , mSeidCache , mShareFolder ,
            cachesContainer , Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

        mAclCache = DatalayerFs.Caches.AclCache.Build(
            mStorageFiles , mSeidCache , mShareFolder , cachesContainer ,
            Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

        mAclIdCache = DatalayerFs.Caches.AclIdCache.Build(
            mStorageFiles , mShareFolder , cachesContainer ,
            Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

        mItemNameCache = DatalayerFs.Caches.ItemNameCache.Build(
            mStorageFiles , cachesContainer ,
            Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

        // A multi-instance server gets a lock built over the share folder under the name
        // "seidcreation"; a single instance gets an in-process lock.
        mSeidCreationLock = Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() ?
            Codice.CM.Server.LockPerOrganization.BuildForMultiInstance( "seidcreation" , shareFolder ) :
            Codice.CM.Server.LockPerOrganization.BuildForSingleInstance();

        mRepositoryTypeCache = new DatalayerFs.Caches.RepositoryTypeCache( mStorageFiles , cachesContainer );
        mGetWorkspaceUvcsBlobMappingCache = BuildGetWorkspaceUvcsBlobMappingCache(
            storageFiles , cachesContainer , mRepositoryTypeCache );
        mGetWorkspaceGitLfsRevisionsCache = BuildGetWorkspaceGitLfsRevisionsCache(
            storageFiles , cachesContainer , mRepositoryTypeCache );
        mGetBlobReferenceCache = BuildGetBlobReferenceCache(
            storageFiles , cachesContainer , mRepositoryTypeCache );

        mUvcsConnectionLock = new UvcsConnectionLock( mStorageFiles.Paths , mShareFolder );

        // With caches disabled, these fields stay null and each factory method builds its own
        // caches on a fresh container.
        if ( bEnableCaches )
        {
            mChildItemIndexCache = DatalayerFs.Caches.ChildItemIndexCache.Build(
                mStorageFiles , cachesContainer ,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            mRevisionIndexCache = DatalayerFs.Caches.RevisionIndexCache.Build(
                mStorageFiles , cachesContainer ,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            mBlobIndexCache = DatalayerFs.Caches.BlobIndexCache.Build(
                mStorageFiles , cachesContainer ,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            mTreeCache = DatalayerFs.Caches.TreeCache.Build( maxCachedTrees , cachesContainer ,
                mShareFolder , Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            // The purge extension cache is built only when both caches and purge are enabled.
            if ( Codice.CM.Server.ServerConf.Get().IsPurgeEnabled() )
                mPurgeExtensionCache = DatalayerFs.Caches.PurgeExtensionCache.Build( storageFiles , cachesContainer ,
                    Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );
        }

        // A value of zero or below turns the size-based auto-clean off.
        if ( mFsConf.MaxCachesSizeInGb > 0 )
        {
            mAutoCleanCaches = DatalayerFs.Caches.AutoCleanCachesContainer.StartNew(
                mFsConf.MaxCachesSizeInGb, mFsConf.MaxCachesSizePercentToFree, cachesContainer);
        }

        // Asserts that at most one of the four provider settings is filled; IsOk puts the reason
        // into errorMessage, which is appended to the assertion text.
        string errorMessage = string.Empty;
        Codice.CM.Common.CmAssert.AssertTrue(
            CheckSingleCloudProvider.IsOk(
                fsConf.CloudConnectionString_Azure ,
                fsConf.CloudAccessKeyId_S3 ,
                fsConf.CloudBucket_Google ,
                fsConf.CloudSecretId_Tencent ,
                out errorMessage ) ,
            "More than one cloud provider defined: " + errorMessage);

        // With a read cache path, the proxy and its four recyclers are created together; with an
        // empty path all five stay null.
        if ( !string.IsNullOrEmpty( fsConf.CloudBlobReadCachePath ) )
            mProxy = InitializeProxyForBlobReadCache.Init(
                fsConf , shareFolder ,
                out mLru , out mAutoSaveLru , out mAutoCleanCache , out mAutoRefreshLru );

        // Throttles exist only if at least one provider setting is non-empty; the migrate throttle
        // is sized from the organization-moving download setting, not from a migrate-specific one.
        if ( !string.IsNullOrEmpty( fsConf.CloudConnectionString_Azure ) ||
             !string.IsNullOrEmpty( fsConf.CloudAccessKeyId_S3 ) ||
             !string.IsNullOrEmpty( fsConf.CloudBucket_Google ) ||
             !string.IsNullOrEmpty( fsConf.CloudSecretId_Tencent ) )
        {
            mCloudGlobalBlobThrottle = BuildThrottle.Build(
                fsConf.CloudGlobalBlobThrottle , "global" );
            mCloudUploadBlobThrottle = BuildThrottle.Build(
                fsConf.CloudUploadBlobThrottle , "upload" );
            mCloudDownloadBlobThrottle = BuildThrottle.Build(
                fsConf.CloudDownloadBlobThrottle , "download" );
            mCloudDeleteBlobThrottle = BuildThrottle.Build(
                fsConf.CloudDeleteBlobThrottle , "delete" );
            mCloudExistBlobThrottle = BuildThrottle.Build(
                fsConf.CloudExistBlobThrottle , "exist" );
            mCloudMigrateBlobThrottle = BuildThrottle.Build(
                fsConf.OrganizationMovingCloudDownloadBlobThrottle , "migrate" );
        }

        // These locals hold capabilities used only here to choose what to build; the code after
        // the capabilities call treats both as possibly null.
        DatalayerFs.Cloud.UploadWriteCacheToCloud.IUploadToCloud uploadToCloud;
        DatalayerFs.Cloud.DeleteBlobsFromCloud.IDeleteFromCloud deleteFromCloud;

        // The uploader that maps blobs to Uvcs and the Git LFS hydration pipeline are set up when
        // workspaces or workbenches are enabled; otherwise both fields stay null and blob queries
        // get null for them.
        if ( Codice.CM.Server.ServerConf.Get().AreWorkspacesEnabled() ||
             Codice.CM.Server.ServerConf.Get().AreWorkbenchesEnabled())
        {
            mDownloadFromUvcs = new DatalayerFs.Cloud.DownloadFromUvcs(mGetWorkspaceUvcsBlobMappingCache);
            mWorkspaceGitLfsHydrationThrottle = BuildThrottle.Build(
                fsConf.WorkspaceGitLfsHydrationThrottle , "lfs-hydrate" );

            // The LFS HTTP client is limited to the configured allowed internal networks and
            // maximum batch response size, and it is added to mHttpClients so that CloseAllFiles
            // disposes it.
            HttpClient gitLfsHttpClient = Codice.CM.Server.Git.Lfs.BuildGitLfsHttpClient.Build(
                Codice.CM.Server.Net.AllowedInternalNetworks.Parse(
                    Codice.CM.Server.ServerConf.Get().GetWorkbenchAllowedInternalGitNetworks()),
                Codice.CM.Server.ServerConf.Get().GetGitWorkspaceLfsMaxBatchResponseSizeInBytes());
            mHttpClients.Add(gitLfsHttpClient);

            Codice.CM.Server.Git.Lfs.GitLfsClient lfsClient = new Codice.CM.Server.Git.Lfs.GitLfsClient(
                    gitLfsHttpClient,
                    Codice.CM.Server.ServerConf.Get().GetGitWorkspaceLfsRequestTimeout(),
                    Codice.CM.Server.ServerConf.Get().GetGitWorkspaceLfsUploadSegmentTimeout(),
                    Codice.CM.Server.ServerConf.Get().GetGitWorkspaceLfsDownloadSegmentTimeout());

            // The revision-cache lambda runs on each call, so with caches disabled every call
            // builds a new private cache; GetBlobStore is passed as a method group, so the
            // hydrator also gets a new blob store on each call.
            mHydrateWorkspaceGitLfs = new HydrateWorkspaceGitLfsRevisions(
                lfsClient,
                Codice.CM.Server.VcsAccess.GetWorkbenchGitToken.Get,
                mGetWorkspaceGitLfsRevisionsCache,
                () => mFsConf.EnableCaches ?
                    mRevisionIndexCache :
                    DatalayerFs.Caches.RevisionIndexCache.Build(
                        mStorageFiles, new DatalayerFs.Caches.CachesContainer(),
                        Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer()),
                GetBlobStore, mStorageFiles,
                mWorkspaceGitLfsHydrationThrottle, Codice.Utils.Buffers.FlexibleBufferPool.Shared,
                TimeSpan.FromSeconds(fsConf.WorkspaceGitLfsFailedHydrationRetryDelaySeconds),
                HydrateWorkspaceGitLfsRevisions.DOWNLOAD_RETRY_WAIT_MSECS);
        }

        // Called whether or not a provider is configured; the out parameters fill the cloud fields
        // and the two locals, and the checks below handle them being null.
        BuildCloudProviderCapabilities.Build(
            fsConf ,
            mCloudGlobalBlobThrottle ,
            mCloudUploadBlobThrottle ,
            mCloudDownloadBlobThrottle ,
            mCloudDeleteBlobThrottle ,
            mCloudExistBlobThrottle ,
            mHttpClients , true ,
            out mDisposableCloudClient ,
            out mDownloadFromCloud ,
            out uploadToCloud ,
            out deleteFromCloud ,
            out mExistOnCloud ,
            out mSizeOnCloud ,
            out mCleanupOrphanBlobsFromCloud ,
            out mCalculateOrgIdRepIdPrefix );

        // A write cache needs the upload capability, so the assertion fails when the path is set
        // but no provider is. The uploader receives mProxy, which is null when no read cache is
        // configured.
        if ( !string.IsNullOrEmpty( fsConf.CloudBlobWriteCachePath ) )
        {
            Codice.CM.Common.CmAssert.AssertIsNotNull( uploadToCloud , "Cloud storage is not configured" );
            mUploadWriteCacheToCloud = DatalayerFs.Cloud.UploadWriteCacheToCloud.StartNew(
                fsConf.CloudBlobWriteCachePath , mProxy , uploadToCloud , true );
        }

        // The delete-requests path and the delete capability must be configured together: a path
        // without the capability fails this assertion, and the capability without a path throws
        // below.
        if ( !string.IsNullOrEmpty( fsConf.CloudBlobDeleteRequestsStoragePath ) )
            Codice.CM.Common.CmAssert.AssertIsNotNull( deleteFromCloud , "Cloud storage is not configured" );

        if ( deleteFromCloud != null )
        {
            if ( string.IsNullOrEmpty( fsConf.CloudBlobDeleteRequestsStoragePath ) )
            {
                string errorText = string.Format( "jet.conf {0} is not correctly configured" ,
                    "cloudblobdeleterequestsstoragepath" );

                throw new Exception( errorText );
            }

            mDeleteBlobsFromCloud = DatalayerFs.Cloud.DeleteBlobsFromCloud.StartNew(
                fsConf.CloudBlobDeleteRequestsStoragePath , deleteFromCloud,
                mActiveAlertChannel.CreateTopic("Delete blobs from Cloud"));
        }

        // Retention runs only when workspaces are enabled, not for workbenches alone. It deletes
        // through the cloud deleter when there is one and through local storage otherwise; the
        // tree and index caches passed in are null when caches are disabled.
        if ( Codice.CM.Server.ServerConf.Get().AreWorkspacesEnabled() )
        {
            IDeleteChangesetFileBlobs deleteChangesetFileBlobs;

            deleteChangesetFileBlobs = mDeleteBlobsFromCloud != null ?
                new DatalayerFs.Cloud.CloudDeleteChangesetFileBlobs(
                    mFsConf.CloudBlobWriteCachePath , mDeleteBlobsFromCloud, mProxy ) :
                new DeleteChangesetFileBlobs(mStorageFiles, mBlobIndexCache );

            mWorkspaceRententionScheduler = DatalayerFs.WorkspaceRetention.WorkspaceRetentionScheduler.StartNew(
                mStorageFiles , deleteChangesetFileBlobs ,
                mGetWorkspaceGitLfsRevisionsCache ,
                mGetWorkspaceUvcsBlobMappingCache ,
                mTreeCache ,
                mChildItemIndexCache ,
                mRevisionIndexCache ,
                mGetBlobReferenceCache ,
                mRegisterWritingActivity ,
                mActiveAlertChannel.CreateTopic("Workspaces retention"));
        }

        if ( Codice.CM.Server.ServerConf.Get().IsPurgeEnabled() )
        {
            // Blobs are purged through the cloud variant whenever the provider supplies an upload
            // capability, and through local storage otherwise.
            DatalayerFs.Purge.PurgeRevisions.IPurgeBlobs purgeBlobs = uploadToCloud != null ?
                new DatalayerFs.Purge.PurgeCloudBlobs(
                    mFsConf.ServerId , mFsConf.CloudBlobWriteCachePath , mCalculateOrgIdRepIdPrefix , mProxy ,
                    mUploadWriteCacheToCloud , mStorageFiles , mBlobIndexCache) :
                new DatalayerFs.Purge.PurgeJetBlobs( mStorageFiles , mBlobIndexCache );

            DatalayerFs.Purge.PurgeRevisions purgeRevisions = new DatalayerFs.Purge.PurgeRevisions(
                purgeBlobs , mStorageFiles , mBlobIndexCache );
            // Each queue persists under its own directory and runs its callback for each queued
            // item: this one purges revisions, and the second one calculates what to purge.
            mPurgeRevisionsQueue = DatalayerFs.Purge.PurgeQueue.StartNew(
                "purge_revisions" , mStorageFiles.Paths.GetPurgeRevisionsQueueDirectory(),
                purgeRevisions.TryPurge );

            // The storage size comes from the cloud when the provider can report sizes, and from
            // the local storage files otherwise.
            DatalayerFs.Purge.CalculateRevisionsToPurge.IGetStorageDataSize getStorageDataSize =
                mSizeOnCloud != null ?
                    new DatalayerFs.Purge.GetCloudStorageDataSize( mSizeOnCloud ) :
                    new DatalayerFs.Purge.GetJetStorageDataSize( mStorageFiles );

            DatalayerFs.Purge.CalculateRevisionsToPurge calculateRevisionsToPurge =
                new DatalayerFs.Purge.CalculateRevisionsToPurge(
                    mStorageFiles , mItemNameCache , mChildItemIndexCache , mRevisionIndexCache ,
                    mTreeCache , mBlobIndexCache , mPurgeExtensionCache ,
                    mShareFolder , mMaxCachedTrees , getStorageDataSize );
            mPurgeCalculateRevisionsQueue = DatalayerFs.Purge.PurgeQueue.StartNew(
                "calculate_revisions" , mStorageFiles.Paths.GetPurgeCalculateRevisionsQueueDirectory(),
                calculateRevisionsToPurge.TryCalculate );
        }

        // Built last because it needs the retention scheduler, which is null when workspaces are
        // disabled; Initialize registers it with the transaction manager.
        mTransactionOperations = new TransactionOperations(
            mTransactions , mStorageFiles , mAclIdCache , mAclCache , mRevisionIndexCache, mRepositoryTypeCache, mWorkspaceRententionScheduler);
    }

    /// <summary>
    /// Gives the rest of the assembly read access to the configuration.
    /// </summary>
    internal FsConf FsConf { get { return mFsConf; } }

    /// <summary>
    /// Passes the configured organizations (which may be null when organizations are not
    /// configured), the storage paths and the cloud existence check to FindUnreachable.
    /// </summary>
    public List<uint> FindUnreachableOrganizations()
    {
        List<uint> result = DatalayerFs.Cloud.FindUnreachable.FindOrganizations(
            Codice.CM.Server.Organizations.GetIfConfigured(),
            mStorageFiles.Paths,
            mExistOnCloud);

        return result;
    }

    /// <summary>
    /// Searches one organization's repositories with the same cloud existence check; mExistOnCloud
    /// is null when no provider is configured.
    /// </summary>
    public List<Codice.CM.Common.RepId> FindUnreachableRepositories(uint orgId)
    {
        List<Codice.CM.Common.RepId> result = DatalayerFs.Cloud.FindUnreachable.FindRepositories(
            orgId , mStorageFiles, mExistOnCloud);

        return result;
    }

    /// <summary>
    /// Erases the repository through the cloud read and write cache paths and the cloud deleter;
    /// the deleter is null when there is no delete capability.
    /// </summary>
    public void EraseUnreachableRepository(uint orgId, Codice.CM.Common.RepId repId)
    {
        DatalayerFs.ReposDeletion.EraseRepository.EraseUnreachableRepo(
            orgId, repId,
            mShareFolder,
            mFsConf.CloudBlobReadCachePath,
            mFsConf.CloudBlobWriteCachePath,
            mStorageFiles,
            mDeleteBlobsFromCloud);
    }

    /// <summary>
    /// Live repository ids come first and deleted ones follow; the two lists are joined without
    /// removing duplicates, and the type filter is passed to both queries unchanged.
    /// </summary>
    public List<Codice.CM.Common.RepId> GetAllRepositoryIds(uint orgId, Codice.CM.Common.RepositoryType? type)
    {
        List<Codice.CM.Common.RepId> result = new List<Codice.CM.Common.RepId>();
        result.AddRange(RepositoryQuery.GetRepIdList(orgId, type, mStorageFiles));
        result.AddRange(RepositoryQuery.GetDeletedRepIdList(orgId, type, mStorageFiles));
        return result;
    }

    /// <summary>
    /// A null share folder is passed as a null root rather than being dereferenced; the erase also
    /// receives the shared cache container so that it can reach cached entries.
    /// </summary>
    public void EraseCloudOrganizationById(uint orgId)
    {
        DatalayerFs.Cloud.EraseOrganization.ById(
            orgId, mFsConf.CloudBlobReadCachePath, mFsConf.CloudBlobWriteCachePath,
            Codice.CM.Server.Cloud.CloudConfigFolder.GetCloudConfigFolder(),
            mShareFolder == null ? null : mShareFolder.GetRootShareFolder(),
            mStorageFiles, mCachesContainer, mDeleteBlobsFromCloud,
            mActiveAlertChannel.CreateTopic("Erase Cloud Organization"));
    }

    /// <summary>
    /// Copies an organization's metadata directory into place. It requires organizations to be
    /// configured, the source to exist and the destination to be absent, so the rollback in the
    /// catch only deletes a directory this call created.
    /// </summary>
    public void AddOrganizationMetadata(uint orgId, string sourcePath)
    {
        if (Codice.CM.Server.Organizations.GetIfConfigured() == null)
            throw new Exception("Organizations are not configured");

        if (!Directory.Exists(sourcePath))
            throw new Exception(string.Format(
                "Source directory '{0}' does not exist", sourcePath));

        string destinationPath = mStorageFiles.Paths.GetOrganizationBasePath(orgId);
        if (Directory.Exists(destinationPath))
            throw new Exception(string.Format(
                "Destination directory {0} already exists", destinationPath));

        try
        {
            Directory.CreateDirectory(destinationPath);
            Codice.Utils.CopyDirectoryRecurse.Copy(sourcePath, destinationPath);
        }
        catch
        {
            // Removes the partial copy recursively and rethrows the original exception, so a
            // failed copy leaves no destination behind to block a retry.
            Directory.Delete(destinationPath, true);
            throw;
        }
    }

    /// <summary>
    /// Closes every storage file first so that no file is held open while the cleaner runs over the
    /// storage.
    /// </summary>
    public void Clean()
    {
        mStorageFiles.CloseAllFiles();
        DatalayerFs.Serializers.Cleaning.FsCleaner.CleanDatalayerFs(
            0 , mStorageFiles );
    }

    /// <summary>
    /// Resets only the shared container; the per-call caches built when caches are disabled are not
    /// reached.
    /// </summary>
    public void ResetCaches()
    {
        mCachesContainer.Reset();
    }

    /// <summary>
    /// Only the base path, prefix and suffix are compared, so two configurations that differ in
    /// cloud or cache settings alone return false.
    /// </summary>
    public bool WillConnectionChange( FsConf fsConf )
    {
        return mFsConf.BasePath != fsConf.BasePath ||
               mFsConf.Prefix != fsConf.Prefix ||
               mFsConf.Suffix != fsConf.Suffix;
    }

    /// <summary>
    /// Creates the base directory before validating blob sizes, and registers the transaction
    /// component before the background schedulers start writing.
    /// </summary>
    void Initialize()
    {
        EnsureDbDirectoryExists();
        mStorageFiles.ValidateBlobDataSize();
        Codice.CM.Server.TransactionManager.Get().RegisterTransactionComponent(mTransactionOperations);
        StartRegisterWritingActivity();
        StartDeleteRepoScheduler();
        StartBackupScheduler(mFsConf);
    }

    /// <summary>
    /// A null comment is treated as empty and logged as zero characters long; the method only logs
    /// the length.
    /// </summary>
    public void CheckCommentLimit(string comment)
    {
        comment = comment ?? String.Empty;

        mLog.DebugFormat("Inserting a comment {0} characters long.", comment.Length);
    }

    /// <summary>
    /// Builds a new data store on each call. With caches enabled it shares the instance caches;
    /// otherwise the four caches are built on one new container that is discarded with the store,
    /// so nothing is remembered between calls.
    /// </summary>
    public Codice.CM.Data.IDataStore GetDataStore()
    {
        DatalayerFs.Caches.ChildItemIndexCache childItemIndexCache = mChildItemIndexCache;
        DatalayerFs.Caches.RevisionIndexCache revisionIndexCache = mRevisionIndexCache;
        DatalayerFs.Caches.BlobIndexCache blobIndexCache = mBlobIndexCache;
        DatalayerFs.Caches.TreeCache treeCache = mTreeCache;

        if ( !mFsConf.EnableCaches )
        {
            DatalayerFs.Caches.CachesContainer cachesContainer = new DatalayerFs.Caches.CachesContainer();

            childItemIndexCache = DatalayerFs.Caches.ChildItemIndexCache.Build(
                mStorageFiles , cachesContainer , Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            revisionIndexCache = DatalayerFs.Caches.RevisionIndexCache.Build(
                mStorageFiles , cachesContainer , Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            blobIndexCache = DatalayerFs.Caches.BlobIndexCache.Build(
                mStorageFiles , cachesContainer , Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer());

            treeCache = DatalayerFs.Caches.TreeCache.Build(mMaxCachedTrees, cachesContainer, mShareFolder, Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer());
        }

        // The cloud deleter variant is chosen whenever a delete capability exists; the local
        // variant uses the blob index cache picked above.
        IDeleteChangesetFileBlobs deleteChangesetFileBlobs = mDeleteBlobsFromCloud != null ?
            new DatalayerFs.Cloud.CloudDeleteChangesetFileBlobs(mFsConf.CloudBlobWriteCachePath, mDeleteBlobsFromCloud, mProxy) :
            new DeleteChangesetFileBlobs(mStorageFiles, blobIndexCache);

        return new DataStore(
            mSequences , mStorageFiles , mTransactions ,
            mSeidCache , mSeidActivator , mAclIdCache ,
            mItemNameCache,
            childItemIndexCache , revisionIndexCache ,
            blobIndexCache , treeCache,
            mSeidCreationLock,
            mGetWorkspaceGitLfsRevisionsCache,
            mGetWorkspaceUvcsBlobMappingCache,
            deleteChangesetFileBlobs,
            mRegisterWritingActivity,
            mGetBlobReferenceCache);
    }

    /// <summary>
    /// Same cache choice as GetDataStore but without a tree cache; the per-call caches share one
    /// throwaway container.
    /// </summary>
    public Codice.CM.Data.IBlockDataStore GetBlockStore()
    {
        DatalayerFs.Caches.ChildItemIndexCache childItemIndexCache = mChildItemIndexCache;
        DatalayerFs.Caches.RevisionIndexCache revisionIndexCache = mRevisionIndexCache;
        DatalayerFs.Caches.BlobIndexCache blobIndexCache = mBlobIndexCache;

        if ( !mFsConf.EnableCaches )
        {
            DatalayerFs.Caches.CachesContainer cachesContainer = new DatalayerFs.Caches.CachesContainer();

            childItemIndexCache = DatalayerFs.Caches.ChildItemIndexCache.Build(
                mStorageFiles , cachesContainer , Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            revisionIndexCache = DatalayerFs.Caches.RevisionIndexCache.Build(
                mStorageFiles , cachesContainer , Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            blobIndexCache = DatalayerFs.Caches.BlobIndexCache.Build(
                mStorageFiles , cachesContainer , Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer());
        }

        return new BlockDataStore(
            mSequences , mStorageFiles , mTransactions ,
            mSeidCache , mSeidActivator , mAclIdCache ,
            mItemNameCache,
            childItemIndexCache , revisionIndexCache , blobIndexCache ,
            mSeidCreationLock, mRegisterWritingActivity);
    }

    /// <summary>
    /// A configured write cache path selects the cloud store, which uses the shared blob index
    /// cache as is (null when caches are disabled); the local store builds its own index cache when
    /// caches are disabled.
    /// </summary>
    public Codice.CM.Data.IBlobStore GetBlobStore()
    {
        if ( !string.IsNullOrEmpty( mFsConf.CloudBlobWriteCachePath ) )
        {
            return new DatalayerFs.Cloud.CloudBlobStore(
                mFsConf.ServerId, mFsConf.CloudBlobWriteCachePath, Codice.Utils.Buffers.FlexibleBufferPool.Shared,
                mUploadWriteCacheToCloud, mExistOnCloud, mSizeOnCloud, mDeleteBlobsFromCloud ,
                mCalculateOrgIdRepIdPrefix , mProxy,
                mStorageFiles, mBlobIndexCache, mGetBlobReferenceCache,
                mGetWorkspaceUvcsBlobMappingCache,
                mGetWorkspaceGitLfsRevisionsCache);
        }

        DatalayerFs.Caches.BlobIndexCache blobIndexCache = mFsConf.EnableCaches ? mBlobIndexCache :
            DatalayerFs.Caches.BlobIndexCache.Build( mStorageFiles , new DatalayerFs.Caches.CachesContainer() ,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

        return new BlobStore(
            mStorageFiles, blobIndexCache,
            mGetWorkspaceUvcsBlobMappingCache,
            mGetWorkspaceGitLfsRevisionsCache);
    }

    /// <summary>
    /// The ACL caches are always built in the constructor, so this store uses them whatever
    /// EnableCaches says.
    /// </summary>
    public Codice.CM.Data.IAclStore GetAclStore()
    {
        return new AclStore(
            mSequences , mStorageFiles , mTransactions ,
            mSeidCache , mSeidActivator ,
            mAclCache , mAclIdCache , mSeidCreationLock, mRegisterWritingActivity);
    }

    /// <summary>
    /// Only the tree cache depends on EnableCaches here; the seid cache is always shared.
    /// </summary>
    public Codice.CM.Data.IOwnerStore GetOwnerStore()
    {
        DatalayerFs.Caches.TreeCache treeCache = mFsConf.EnableCaches ? mTreeCache : DatalayerFs.Caches.TreeCache.Build(mMaxCachedTrees, new DatalayerFs.Caches.CachesContainer(), mShareFolder, Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer());

        return new OwnerStore(
            mSequences , mStorageFiles ,
            mSeidCache , mSeidActivator , treeCache, mSeidCreationLock);
    }

    public Codice.CM.Data.ISeidStore GetSeidStore()
    {
        return new SeidStore( mSequences , mStorageFiles , mSeidCache ,
            mSeidActivator , mSeidCreationLock );
    }

    public Codice.CM.Data.ISecuredPathStore GetSecuredPathStore()
    {
        return new SecuredPathStore( mSequences , mStorageFiles , mSeidCache ,
            mSeidActivator , mAclIdCache , mSeidCreationLock );
    }

    /// <summary>
    /// Like GetDataStore, the per-call caches are built on one new container when caches are
    /// disabled and are shared instance caches otherwise.
    /// </summary>
    public Codice.CM.Data.IDataQuery GetDataQuery()
    {
        DatalayerFs.Caches.ChildItemIndexCache childItemIndexCache = mChildItemIndexCache;
        DatalayerFs.Caches.RevisionIndexCache revisionIndexCache = mRevisionIndexCache;
        DatalayerFs.Caches.BlobIndexCache blobIndexCache = mBlobIndexCache;
        DatalayerFs.Caches.TreeCache treeCache = mTreeCache;

        if ( !mFsConf.EnableCaches )
        {
            DatalayerFs.Caches.CachesContainer cachesContainer = new DatalayerFs.Caches.CachesContainer();

            childItemIndexCache = DatalayerFs.Caches.ChildItemIndexCache.Build(
                mStorageFiles , cachesContainer ,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            revisionIndexCache = DatalayerFs.Caches.RevisionIndexCache.Build(
                mStorageFiles , cachesContainer ,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            blobIndexCache = DatalayerFs.Caches.BlobIndexCache.Build(
                mStorageFiles , cachesContainer ,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            treeCache = DatalayerFs.Caches.TreeCache.Build( mMaxCachedTrees , cachesContainer ,
                mShareFolder , Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );
        }

        return new DataQuery(
            mSequences , mStorageFiles , mSeidActivator , mSeidCache ,
            mItemNameCache ,
            mAclIdCache , childItemIndexCache , revisionIndexCache ,
            blobIndexCache , treeCache , mTransactions );
    }

    /// <summary>
    /// The write cache path is the switch: with one configured, blobs are read through the cloud
    /// query; without one, from local storage.
    /// </summary>
    public Codice.CM.Data.IBlobQuery GetBlobQuery()
    {
        return !string.IsNullOrEmpty(mFsConf.CloudBlobWriteCachePath) ? (Codice.CM.Data.IBlobQuery)BuildCloudBlobQuery() : (Codice.CM.Data.IBlobQuery)BuildBlobQuery();
    }

    /// <summary>
    /// mDownloadFromUvcs and mHydrateWorkspaceGitLfs are null when workspaces and workbenches are
    /// both disabled, and mProxy is null without a read cache.
    /// </summary>
    private DatalayerFs.Cloud.CloudBlobQuery BuildCloudBlobQuery()
    {
        DatalayerFs.Caches.ChildItemIndexCache childItemIndexCache = mChildItemIndexCache;

        if (!mFsConf.EnableCaches)
        {
            childItemIndexCache = DatalayerFs.Caches.ChildItemIndexCache.Build(
                mStorageFiles, new DatalayerFs.Caches.CachesContainer(),
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer());
        }

        return new DatalayerFs.Cloud.CloudBlobQuery(
            mProxy, mExistOnCloud, mDownloadFromCloud,
            childItemIndexCache, mGetBlobReferenceCache,
                mGetWorkspaceUvcsBlobMappingCache,
                mGetWorkspaceGitLfsRevisionsCache,
                mDownloadFromUvcs, mHydrateWorkspaceGitLfs,
            mFsConf.CloudBlobWriteCachePath);
    }

    /// <summary>
    /// The local query gets the hydrator as well, so Git LFS content can still be hydrated without
    /// cloud storage.
    /// </summary>
    private BlobQuery BuildBlobQuery()
    {
        DatalayerFs.Caches.ChildItemIndexCache childItemIndexCache = mChildItemIndexCache;
        DatalayerFs.Caches.BlobIndexCache blobIndexCache = mBlobIndexCache;

        if (!mFsConf.EnableCaches)
        {
            DatalayerFs.Caches.CachesContainer cachesContainer = new DatalayerFs.Caches.CachesContainer();

            childItemIndexCache = DatalayerFs.Caches.ChildItemIndexCache.Build(
                mStorageFiles, cachesContainer,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer());

            blobIndexCache = DatalayerFs.Caches.BlobIndexCache.Build(
                mStorageFiles, cachesContainer,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer());
        }

        return new BlobQuery(mStorageFiles, blobIndexCache, childItemIndexCache, mGetBlobReferenceCache,
            mGetWorkspaceUvcsBlobMappingCache,
                mGetWorkspaceGitLfsRevisionsCache,
            mHydrateWorkspaceGitLfs);
    }

    /// <summary>
    /// The ACL and repository type caches are always present, so no per-call caches are needed.
    /// </summary>
    public Codice.CM.Data.IAclQuery GetAclQuery()
    {
        return new AclQuery(
            mSequences, mStorageFiles, mAclCache, mAclIdCache, mRepositoryTypeCache);
    }

    public Codice.CM.Data.IOwnerQuery GetOwnerQuery()
    {
        return new OwnerQuery( mStorageFiles , mSeidCache );
    }

    public Codice.CM.Data.ISeidQuery GetSeidQuery()
    {
        return new SeidQuery( mStorageFiles , mSeidCache );
    }

    /// <summary>
    /// Only the blob index cache is swapped for a private one when caches are disabled.
    /// </summary>
    public Codice.CM.Data.Replication.IReplicatorQuery GetReplicatorQuery()
    {
        DatalayerFs.Caches.BlobIndexCache blobIndexCache = mFsConf.EnableCaches ? mBlobIndexCache :
            DatalayerFs.Caches.BlobIndexCache.Build( mStorageFiles , new DatalayerFs.Caches.CachesContainer() ,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

        return new DatalayerFs.DataQueries.Replication.ReplicatorQuery(
            mStorageFiles , mSeidCache , blobIndexCache );
    }

    /// <summary>
    /// With caches disabled, both caches are built on the same new container.
    /// </summary>
    public Codice.CM.Data.Replication.IClonerQuery GetClonerQuery()
    {
        DatalayerFs.Caches.RevisionIndexCache revisionIndexCache = mRevisionIndexCache;
        DatalayerFs.Caches.BlobIndexCache blobIndexCache = mBlobIndexCache;

        if ( !mFsConf.EnableCaches )
        {
            DatalayerFs.Caches.CachesContainer cachesContainer = new DatalayerFs.Caches.CachesContainer();

            revisionIndexCache = DatalayerFs.Caches.RevisionIndexCache.Build(
                mStorageFiles , cachesContainer ,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            blobIndexCache = DatalayerFs.Caches.BlobIndexCache.Build(
                mStorageFiles , cachesContainer ,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );
        }

        return new DatalayerFs.DataQueries.Replication.ClonerQuery(
            mStorageFiles , mSeidCache , blobIndexCache, revisionIndexCache );
    }

    /// <summary>
    /// Uses the item name cache, which is always shared, alongside three caches that depend on
    /// EnableCaches.
    /// </summary>
    public Codice.CM.Data.Replication.IBackendTreesFetcher GetChangesetTreeReplicator()
    {
        DatalayerFs.Caches.ChildItemIndexCache childItemIndexCache = mChildItemIndexCache;
        DatalayerFs.Caches.RevisionIndexCache revisionIndexCache = mRevisionIndexCache;
        DatalayerFs.Caches.TreeCache treeCache = mTreeCache;

        if ( !mFsConf.EnableCaches )
        {
            DatalayerFs.Caches.CachesContainer cachesContainer = new DatalayerFs.Caches.CachesContainer();

            childItemIndexCache = DatalayerFs.Caches.ChildItemIndexCache.Build(
                mStorageFiles , cachesContainer ,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            revisionIndexCache = DatalayerFs.Caches.RevisionIndexCache.Build(
                mStorageFiles , cachesContainer ,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            treeCache = DatalayerFs.Caches.TreeCache.Build( mMaxCachedTrees , cachesContainer ,
                mShareFolder , Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );
        }

        return new DatalayerFs.DataQueries.Replication.ChangesetTreeReplicator(
            mStorageFiles , mSeidCache , mItemNameCache ,
            childItemIndexCache , revisionIndexCache , treeCache);
    }

    public Codice.CM.Data.ISecuredPathQuery GetSecuredPathQuery()
    {
        return new SecuredPathQuery(
            mStorageFiles , mSeidCache );
    }

    /// <summary>
    /// With caches enabled this passes the shared purge extension cache, which is null when purge
    /// is disabled; with caches disabled a new one is built whether or not purge is enabled.
    /// </summary>
    public Codice.CM.Data.IPurgeQuery GetPurgeQuery()
    {
        DatalayerFs.Caches.PurgeExtensionCache purgeExtensionCache = mPurgeExtensionCache;
        DatalayerFs.Caches.BlobIndexCache blobIndexCache = mBlobIndexCache;

        if ( !mFsConf.EnableCaches )
        {
            DatalayerFs.Caches.CachesContainer cachesContainer = new DatalayerFs.Caches.CachesContainer();

            purgeExtensionCache = DatalayerFs.Caches.PurgeExtensionCache.Build(
                mStorageFiles , cachesContainer , Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

            blobIndexCache = DatalayerFs.Caches.BlobIndexCache.Build(
                mStorageFiles , cachesContainer ,
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );
        }

        return new DatalayerFs.Purge.PurgeQuery(
            mStorageFiles , purgeExtensionCache , blobIndexCache , mSeidCache );
    }

    /// <summary>
    /// The two queues are null when purge is disabled; the purge extension cache follows the same
    /// EnableCaches choice inline.
    /// </summary>
    public Codice.CM.Data.IPurgeStore GetPurgeStore()
    {
        return new DatalayerFs.Purge.PurgeStore(
            mPurgeCalculateRevisionsQueue , mPurgeRevisionsQueue ,
            mSequences , mStorageFiles ,
            mFsConf.EnableCaches ? mPurgeExtensionCache : DatalayerFs.Caches.PurgeExtensionCache.Build( mStorageFiles , new DatalayerFs.Caches.CachesContainer() , Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() ) ,
            mSeidCache , mSeidActivator , mSeidCreationLock );
    }

    /// <summary>
    /// Gives the job store its own seid store, and takes the minimum job time to live from the
    /// server configuration.
    /// </summary>
    public Codice.CM.Data.IJobStore GetJobStore()
    {
        return new DatalayerFs.Job.JobStore( mStorageFiles ,
            new SeidStore( mSequences , mStorageFiles , mSeidCache , mSeidActivator , mSeidCreationLock) , Codice.CM.Server.ServerConf.Get().GetMinJobsTimeToLive());
    }

    public Codice.CM.Data.IJobQuery GetJobQuery()
    {
        return new DatalayerFs.Job.JobQuery( mStorageFiles , mSeidCache );
    }

    /// <summary>
    /// The retention scheduler passed here is null when workspaces are disabled.
    /// </summary>
    public Codice.CM.Data.IWorkspaceStore GetWorkspaceStore()
    {
        return new WorkspaceStore(
            mSequences, mStorageFiles,
            mSeidCache, mSeidActivator, mSeidCreationLock,
            mRegisterWritingActivity,
            mUvcsConnectionLock,
            mGetWorkspaceUvcsBlobMappingCache,
            mGetWorkspaceGitLfsRevisionsCache,
            mWorkspaceRententionScheduler,
            mJetAlertTopic);
    }

    public Codice.CM.Data.IWorkspaceQuery GetWorkspaceQuery()
    {
        return new WorkspaceQuery(mStorageFiles, mSeidCache, mUvcsConnectionLock, mJetAlertTopic);
    }

    public Codice.CM.Data.ISubscriptionQuery GetSubscriptionQuery()
    {
        return new SubscriptionQuery(mStorageFiles, mSeidCache);
    }

    public Codice.CM.Data.ISubscriptionStore GetSubscriptionStore()
    {
        return new SubscriptionStore(
            mStorageFiles,
            mSeidCache,
            mRegisterWritingActivity,
            mSequences,
            mSeidActivator,
            mSeidCreationLock);
    }

    public Codice.CM.Data.IDatabaseInfo GetDatabaseInfo()
    {
        return new DatabaseInfo( mStorageFiles );
    }

    public Codice.CM.Data.ISeidActivator GetSeidActivator()
    {
        return mSeidActivator;
    }

    public Codice.CM.Data.IRepositoryQuery GetRepositoryQuery()
    {
        return new RepositoryQuery(
            mSequences, mStorageFiles, mSeidCache, mRepositoryTypeCache);
    }

    /// <summary>
    /// Builds a new upgrade manager on each call, and passes the shared cache container together
    /// with the cloud cache paths and the scheduled-deletion flag, so repository operations act on
    /// the shared caches and cloud copies.
    /// </summary>
    public Codice.CM.Data.IRepositoryStore GetRepositoryStore()
    {
        UpgradeManager upgradeManager = new UpgradeManager(
            new DatabaseInfo( mStorageFiles ) , mStorageFiles , mShareFolder );

        DatalayerFs.Caches.TreeCache treeCache = mFsConf.EnableCaches ? mTreeCache : DatalayerFs.Caches.TreeCache.Build( mMaxCachedTrees , new DatalayerFs.Caches.CachesContainer() , mShareFolder , Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() );

        return new RepositoryStore(
            mSequences , mStorageFiles , mSeidCache , treeCache,
            mCachesContainer , mSeidActivator , mSeidCreationLock ,
            upgradeManager , mRegisterWritingActivity ,
            mShareFolder , mFsConf.CloudBlobReadCachePath , mFsConf.CloudBlobWriteCachePath ,
            mFsConf.DeleteReposOnSchedule , mDeleteBlobsFromCloud,
            mRepositoryTypeCache);
    }

    public Codice.CM.Data.IAccessTokenAllowListQuery GetAccessTokenAllowlistQuery()
    {
        return new AccessTokenAllowlistQuery(
            mStorageFiles, mSeidCache);
    }

    public Codice.CM.Data.IAccessTokenAllowListStore GetAccessTokenAllowlistStore()
    {
        return new AccessTokenAllowlistStore(
            mSequences, mStorageFiles, mSeidCache, mSeidActivator,
            mSeidCreationLock, mRegisterWritingActivity);
    }

    public Codice.CM.Data.IAccessTokenQuery GetAccessTokenQuery()
    {
        return new AccessTokenQuery(
            mStorageFiles, mSeidCache);
    }

    public Codice.CM.Data.IAccessTokenStore GetAccessTokenStore()
    {
        return new AccessTokenStore(
            mSequences, mStorageFiles, mSeidCache, mSeidActivator,
            mSeidCreationLock, mRegisterWritingActivity);
    }

    public Codice.CM.Data.ISecuredItemQuery GetSecuredItemQuery()
    {
        return new SecuredItemQuery(mStorageFiles, mSeidCache);
    }

    public Codice.CM.Data.ISecuredItemStore GetSecuredItemStore()
    {
        return new SecuredItemStore(
            mSequences, mStorageFiles, mSeidCache, mSeidActivator,
            mAclIdCache, mSeidCreationLock, mRegisterWritingActivity);
    }

    public Codice.CM.Data.IUpgradeManager GetUpgradeManager()
    {
        return new UpgradeManager(
            new DatabaseInfo(mStorageFiles), mStorageFiles, mShareFolder);
    }

    /// <summary>
    /// Returns null when no read cache path is configured.
    /// </summary>
    public Codice.CM.PlasticCacheServer.ProxyLeastRecentlyUsed GetLruCache()
    {
        return mLru;
    }

    /// <summary>
    /// Schedules every backup target starting from the given time and writes the result to the
    /// temporary file.
    /// </summary>
    public void GenerateBackupScheduleForAllOnTmpFile(
        DateTime utcStartDateTime,
        TimeSpan backupWindowSpan,
        int timeFrameBucketSizeMinutes,
        string tmpFile)
    {
        DatalayerFs.Backup.Scheduler.Algorithm.BuildDailyBackupSchedule.IGetBackupTargets getTargets =
            new DatalayerFs.Backup.Scheduler.GetBackupTargets(mStorageFiles);

        GenerateBackupScheduleOnTmpFile(
            getTargets.All(),
            utcStartDateTime,
            backupWindowSpan,
            timeFrameBucketSizeMinutes,
            tmpFile);
    }

    /// <summary>
    /// Schedules only the targets active since the given date and writes them to the temporary
    /// file.
    /// </summary>
    public void GenerateBackupScheduleForAllActiveSinceDateOnTmpFile(
        DateTime utcActiveSinceDate,
        DateTime utcBackupDateTime,
        TimeSpan backupWindowSpan,
        int timeFrameBucketSizeMinutes,
        string tmpFile)
    {
        DatalayerFs.Backup.Scheduler.Algorithm.BuildDailyBackupSchedule.IGetBackupTargets getTargets =
            new DatalayerFs.Backup.Scheduler.GetBackupTargets(mStorageFiles);

        GenerateBackupScheduleOnTmpFile(
            getTargets.AllActiveSinceDate(utcActiveSinceDate),
            utcBackupDateTime,
            backupWindowSpan,
            timeFrameBucketSizeMinutes,
            tmpFile);
    }

    /// <summary>
    /// Uses the upload throttle and falls back to the global one when it is null; both are null
    /// when no provider is configured.
    /// </summary>
    public DatalayerFs.OrganizationMoving.IUploadMetadataBundle GetUploadMetadataBundle(uint orgId)
    {
        return DatalayerFs.OrganizationMoving.BuildUploadMetadataBundle.Build(
            orgId,
            mFsConf,
            mCloudUploadBlobThrottle ?? mCloudGlobalBlobThrottle);
    }

    /// <summary>
    /// Same fallback for downloads: the download throttle first, then the global one.
    /// </summary>
    public DatalayerFs.OrganizationMoving.IDownloadMetadataBundle GetDownloadMetadataBundle(
        uint orgId,
        DatalayerFs.OrganizationMoving.DownloadRequest request)
    {
        return DatalayerFs.OrganizationMoving.BuildDownloadMetadataBundle.Build(
            orgId,
            request,
            mCloudDownloadBlobThrottle ?? mCloudGlobalBlobThrottle,
            mFsConf.CloudBaseUri);
    }

    /// <summary>
    /// Builds a new migrator from the request's credentials on each call; the cloud deleter is
    /// passed in two argument positions.
    /// </summary>
    public DatalayerFs.OrganizationMoving.SyncOrganizationData GetSyncOrganizationData(
        uint orgId,
        DatalayerFs.OrganizationMoving.SyncRequest request)
    {
        return new DatalayerFs.OrganizationMoving.SyncOrganizationData(
            orgId,
            request.OperationId,
            BuildMigrateFromForeignCloud(request),
            mUploadWriteCacheToCloud,
            mDeleteBlobsFromCloud,
            mDeleteBlobsFromCloud,
            mFsConf.CloudBlobWriteCachePath,
            mFsConf.OrganizationMovingMinWriteCacheFreePercentageBeforePausing,
            mFsConf.OrganizationMovingMaxChunkSizeInBytes,
            mStorageFiles);
    }

    /// <summary>
    /// Builds its own migrator from the same request and checks against the write cache path and
    /// the storage files.
    /// </summary>
    public DatalayerFs.OrganizationMoving.CheckOrganizationIntegrity GetCheckOrganizationIntegrity(
        uint orgId, DatalayerFs.OrganizationMoving.SyncRequest request)
    {
        return new DatalayerFs.OrganizationMoving.CheckOrganizationIntegrity(
            orgId , BuildMigrateFromForeignCloud(request) ,
            mUploadWriteCacheToCloud , mFsConf.CloudBlobWriteCachePath ,
            mStorageFiles);
    }

    /// <summary>
    /// The credentials are Base64-decoded as UTF-8 before the provider is examined, so malformed
    /// Base64 throws a FormatException even for an unsupported provider.
    /// </summary>
    private DatalayerFs.Cloud.IMigrateFromForeignCloud BuildMigrateFromForeignCloud(DatalayerFs.OrganizationMoving.SyncRequest request)
    {
        string decodedAuthentication = Encoding.UTF8.GetString(Convert.FromBase64String(request.Base64Credentials));
        switch (request.Provider)
        {
            case (DatalayerFs.OrganizationMoving.SyncRequest.StorageProvider.Azure):
                // For Azure the decoded text is used as the connection string of the blob service
                // client.
                Azure.Storage.Blobs.BlobServiceClient blobClient = new Azure.Storage.Blobs.BlobServiceClient(decodedAuthentication);
                return new DatalayerFs.Cloud.Azure.MigrateFromForeignAzure(
                    request.ServerId,
                    mUploadWriteCacheToCloud,
                    mCloudMigrateBlobThrottle,
                    blobClient);
            case (DatalayerFs.OrganizationMoving.SyncRequest.StorageProvider.Google):
                // For Google the decoded text is parsed as a JSON credential and scoped to the
                // default scopes; this HTTP client has a one-minute timeout, its base address
                // comes from CloudBaseUri, and it is not added to mHttpClients.
                HttpClient httpClient = new HttpClient() { Timeout = TimeSpan.FromMinutes(1), BaseAddress = new Uri(DatalayerFs.Cloud.Google.GoogleConstants.GetApiBaseUri(mFsConf.CloudBaseUri)) };
                Google.Apis.Auth.OAuth2.GoogleCredential googleCredentials = Google.Apis.Auth.OAuth2.GoogleCredential.FromJson(decodedAuthentication);
                return new DatalayerFs.Cloud.Google.MigrateFromForeignGoogleHttp(
                    httpClient,
                    request.ServerId,
                    request.BucketName,
                    mUploadWriteCacheToCloud,
                    mCloudMigrateBlobThrottle, googleCredentials.CreateScoped(DatalayerFs.Cloud.Google.GoogleConstants.GoogleDefaultScopes));
            default:
                // Any provider other than these two is rejected.
                throw new InvalidOperationException("Only Google and Azure are supported.");
        }
    }

    public DatalayerFs.OrganizationMoving.ProcessOrganizationMetadataForOrganizationMoving
        GetProcessOrgMetadataForOrgMoving()
    {
        return new DatalayerFs.OrganizationMoving.ProcessOrganizationMetadataForOrganizationMoving(
            mStorageFiles );
    }

    public DatalayerFs.OrganizationMoving.BuildBlobListForOrganizationMoving
        GetBuildBlobListForOrganizationMoving()
    {
        return new DatalayerFs.OrganizationMoving.BuildBlobListForOrganizationMoving(
            mStorageFiles );
    }

    /// <summary>
    /// Searches the organization's repositories in the storage files for blobs in Collaborate.
    /// </summary>
    public bool HasBlobsInCollaborate(uint orgId)
    {
        return DatalayerFs.Cloud.SearchRepositoriesWithCollabBlobs.HasBlobsInCollaborate(
            orgId, mStorageFiles );
    }

    public bool HasPendingContentInCloudWriteCache(uint orgId)
    {
        // The null-conditional compared with true returns false when no write-cache uploader
        // exists, instead of throwing.
        return mUploadWriteCacheToCloud?.HasPendingRequestsForOrganization(orgId) == true;
    }

    /// <summary>
    /// BuildAdHoc groups the targets into lists keyed by an integer, using the start time, the
    /// window and the bucket size, and the resulting dictionary is written to the temporary file.
    /// </summary>
    static void GenerateBackupScheduleOnTmpFile(
        List<DatalayerFs.Backup.Scheduler.Storage.BackupTarget> backupTargets,
        DateTime utcStartDateTime,
        TimeSpan backupWindowSpan,
        int timeFrameBucketSizeMinutes,
        string tmpFile)
    {
        Dictionary<int, List<DatalayerFs.Backup.Scheduler.Storage.BackupTarget>> schedulerData =
            DatalayerFs.Backup.Scheduler.Algorithm.BuildDailyBackupSchedule.
                BuildAdHoc(
                    backupTargets,
                    utcStartDateTime,
                    backupWindowSpan,
                    timeFrameBucketSizeMinutes);

        DatalayerFs.Backup.Scheduler.Storage.ScheduleFile.WriteBackupScheduleOnTmpFile(
            schedulerData,
            tmpFile);
    }

    /// <summary>
    /// Moves a temporary schedule into the storage and returns its final path through the out
    /// parameter, with success as the result.
    /// </summary>
    public bool TryMakeTmpBackupSchedulePersistent(
        string tmpBackScheduleFile,
        DateTime utcStartDateTime,
        out string backupScheduleFilePath)
    {
        return DatalayerFs.Backup.Scheduler.Storage.ScheduleFile.
            TryMakeTmpBackupSchedulePersistent(
                tmpBackScheduleFile,
                utcStartDateTime,
                mStorageFiles,
                out backupScheduleFilePath);
    }

    /// <summary>
    /// Replaces the sequencer; objects obtained earlier from the factories keep their reference to
    /// the old one.
    /// </summary>
    public void ResetSequencerForTesting()
    {
        mSequences = BuildSequences( mStorageFiles );
    }

    /// <summary>
    /// Overload that supplies the default workbench Git token as the credential source.
    /// </summary>
    internal void SetGitLfsClientForTesting(
        Codice.CM.Server.Git.Lfs.GitLfsClient lfsClient,
        TimeSpan failedHydrationRetryDelay,
        int[] downloadRetryWaitMsecs)
    {
        SetGitLfsClientForTesting(
            lfsClient,
            failedHydrationRetryDelay,
            downloadRetryWaitMsecs,
            Codice.CM.Server.VcsAccess.GetWorkbenchGitToken.Get);
    }

    internal void SetGitLfsClientForTesting(
        Codice.CM.Server.Git.Lfs.GitLfsClient lfsClient,
        TimeSpan failedHydrationRetryDelay,
        int[] downloadRetryWaitMsecs,
        Func<uint, Codice.CM.Common.RepId, Codice.CM.Data.GitConnectionInfo, Codice.CM.Server.Git.GitCredentials> getGitCredentials)
    {
        // Stops the current hydrator, if one exists, before replacing it, so two hydrators never
        // run at the same time; the throttle may be null when workspaces and workbenches are
        // disabled.
        mHydrateWorkspaceGitLfs?.Stop();
        mHydrateWorkspaceGitLfs = new HydrateWorkspaceGitLfsRevisions(
            lfsClient,
            getGitCredentials,
            mGetWorkspaceGitLfsRevisionsCache,
            () => mFsConf.EnableCaches ?
                mRevisionIndexCache :
                DatalayerFs.Caches.RevisionIndexCache.Build(
                    mStorageFiles, new DatalayerFs.Caches.CachesContainer(),
                    Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer()),
            GetBlobStore,
            mStorageFiles,
            mWorkspaceGitLfsHydrationThrottle,
            Codice.Utils.Buffers.FlexibleBufferPool.Shared,
            failedHydrationRetryDelay,
            downloadRetryWaitMsecs);
    }

    /// <summary>
    /// Stops all background work and releases resources in a fixed order: asynchronous stops are
    /// started first, synchronous workers are stopped, then the code waits, disposes the cloud
    /// client and throttles, stops the purge queues, disposes the HTTP clients and closes the
    /// storage files.
    /// </summary>
    public void CloseAllFiles()
    {
        List<Task> stopTasks = new List<Task>();

        if (mWorkspaceRententionScheduler != null)
        {
            // StopAsync is collected here instead of awaited, so this stop overlaps with the rest
            // of the shutdown.
            stopTasks.Add(mWorkspaceRententionScheduler.StopAsync());
        }

        // recyclers need to be stopped before any cache is disposed, because the recyclers may need to use caches
        if (mAutoSaveLru != null)
            stopTasks.Add(mAutoSaveLru.StopAsync());

        if (mAutoRefreshLru != null)
            stopTasks.Add(mAutoRefreshLru.StopAsync());

        if (mAutoCleanCache != null)
            stopTasks.Add(mAutoCleanCache.StopAsync());

        // Stops writing-activity registration before the schedulers that write are stopped.
        StopRegisterWritingActivity();

        StopDeleteRepoScheduler();
        StopBackupScheduler();

        // Disposing the auto-clean worker stops size-based cache eviction.
        if ( mAutoCleanCaches != null )
            mAutoCleanCaches.Dispose();

        if (mHydrateWorkspaceGitLfs != null)
            mHydrateWorkspaceGitLfs.Stop();

        // The cloud uploader and deleter are each given one second to stop.
        if (mUploadWriteCacheToCloud != null)
            mUploadWriteCacheToCloud.Stop( TimeSpan.FromSeconds( 1 ) );

        if (mDeleteBlobsFromCloud != null)
            mDeleteBlobsFromCloud.Stop( TimeSpan.FromSeconds( 1 ) );

        // Waits for all asynchronous stops but no longer than 30 seconds; WhenAny does not rethrow
        // a faulted stop, so a failed or slow stop does not block the rest of the shutdown.
        Task.WhenAny(
            Task.WhenAll(stopTasks.ToArray()),
            Task.Delay(TimeSpan.FromSeconds(30))).GetAwaiter().GetResult();

        // The cloud client and the throttles are disposed only after the wait, so stops still in
        // flight within the wait could still use them.
        if (mDisposableCloudClient != null)
            mDisposableCloudClient.Dispose();

        if (mCloudGlobalBlobThrottle != null)
            mCloudGlobalBlobThrottle.Dispose();

        if (mCloudUploadBlobThrottle != null)
            mCloudUploadBlobThrottle.Dispose();

        if (mCloudDownloadBlobThrottle != null)
            mCloudDownloadBlobThrottle.Dispose();

        if (mCloudDeleteBlobThrottle != null)
            mCloudDeleteBlobThrottle.Dispose();

        if (mCloudExistBlobThrottle != null)
            mCloudExistBlobThrottle.Dispose();

        if (mCloudMigrateBlobThrottle != null)
            mCloudMigrateBlobThrottle.Dispose();

        if (mWorkspaceGitLfsHydrationThrottle != null)
            mWorkspaceGitLfsHydrationThrottle.Dispose();

        // Each purge queue is given ten seconds to stop.
        if ( mPurgeCalculateRevisionsQueue != null )
            mPurgeCalculateRevisionsQueue.Stop( TimeSpan.FromSeconds( 10 ) );

        if ( mPurgeRevisionsQueue != null )
            mPurgeRevisionsQueue.Stop( TimeSpan.FromSeconds( 10 ) );

        mHttpClients.ForEach(client => client.Dispose());
        // Storage files are closed last, after every worker that could write to them has been told
        // to stop.
        mStorageFiles.CloseAllFiles();
    }

    /// <summary>
    /// The blob index cache follows the usual EnableCaches choice; the other caches are always
    /// shared.
    /// </summary>
    public DatalayerFs.Testing.TestOperationsExecutor GetTestOperationsExecutor()
    {
        DatalayerFs.Caches.BlobIndexCache blobIndexCache = mFsConf.EnableCaches ? mBlobIndexCache :
            DatalayerFs.Caches.BlobIndexCache.Build(mStorageFiles, new DatalayerFs.Caches.CachesContainer(),
                Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer());

        return new DatalayerFs.Testing.TestOperationsExecutor(0,
                mStorageFiles, mAclCache, mAclIdCache, mSeidCache, mSeidActivator, mTransactions ,
                blobIndexCache);
    }

    /// <summary>
    /// The transaction id goes first in the call to mTransactions, unlike in this method's own
    /// parameter order.
    /// </summary>
    public void RegisterExplicitTransaction(
        uint orgId , Codice.CM.Common.RepId repId , Guid trId , int timeoutInMs )
    {
        mTransactions.RegisterTransaction( trId , orgId , repId, timeoutInMs);
    }

    public void CleanIncompleteExplicitTransactions()
    {
        mTransactionOperations.CleanIncompleteExplicitTransactions();
    }

    /// <summary>
    /// CreateDirectory also creates any missing parent directories of the base path.
    /// </summary>
    void EnsureDbDirectoryExists()
    {
        if ( !System.IO.Directory.Exists( mStorageFiles.Paths.GetBaseDirectory() ) )
        {
            System.IO.Directory.CreateDirectory( mStorageFiles.Paths.GetBaseDirectory() );
        }
    }

    public void RegisterTransactionPendingToFinish( Guid trId )
    {
        mTransactionOperations.RegisterTransactionPendingToFinish( trId );
    }

    /// <summary>
    /// Evicts only from the shared container, by the time since each entry was last used.
    /// </summary>
    public void CleanCachesNotUsedSince( TimeSpan timeSpan )
    {
        mCachesContainer.CleanNotUsedSince( timeSpan );
    }

    internal DatalayerFs.Cloud.CalculateJetDirectorySizeUsage GetCalculateJetDirectorySizeUsage()
    {
        return new DatalayerFs.Cloud.CalculateJetDirectorySizeUsage(mStorageFiles.Paths);
    }

    /// <summary>
    /// Asserts that the repository type cache, the write-cache uploader and the orphan cleanup are
    /// present; the last two exist only with a configured cloud backend.
    /// </summary>
    internal DatalayerFs.Cloud.FixOrganizationUsage GetFixOrganizationUsage()
    {
        Codice.CM.Common.CmAssert.AssertIsNotNull(mRepositoryTypeCache, "Repository type cache is not initialized");
        Codice.CM.Common.CmAssert.AssertIsNotNull(mUploadWriteCacheToCloud, "Cloud storage is not configured");
        Codice.CM.Common.CmAssert.AssertIsNotNull(mCleanupOrphanBlobsFromCloud, "CleanupOrphanBlobsFromCloud is not available for the current backend");
        return new DatalayerFs.Cloud.FixOrganizationUsage(mStorageFiles, mRepositoryTypeCache, mUploadWriteCacheToCloud, mCleanupOrphanBlobsFromCloud);
    }

    internal VerifyJetFileIntegrity GetVerifyJetFileIntegrity()
    {
        return new VerifyJetFileIntegrity(mStorageFiles);
    }

    internal StorageFilePaths GetStorageFilePaths()
    {
        return mStorageFiles.Paths;
    }

    /// <summary>
    /// Selects the sequencer by the server's multi-instance setting, just as the caches and locks
    /// do.
    /// </summary>
    static ISequences BuildSequences( StorageFiles storageFiles )
    {
        return Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() ?
            Sequencer.BuildForMultiInstance( storageFiles ) :
            Sequencer.Build( storageFiles );
    }

    /// <summary>
    /// Multi-instance takes precedence: a multi-instance server with high performance enabled still
    /// gets MultiInstance, while a single instance gets HighPerformance only when the flag is set
    /// and Standard otherwise.
    /// </summary>
    static JetMode GetMemoryMappedStorageFileMode( FsConf config )
    {
        if ( Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer() )
            return JetMode.MultiInstance;

        return !config.IsHighPerfomanceModeEnabled ? JetMode.Standard : JetMode.HighPerformance;
    }

    /// <summary>
    /// The scheduler is created and started only when scheduled repository deletion is enabled,
    /// using the grace period in days and the cloud paths and deleter.
    /// </summary>
    void StartDeleteRepoScheduler()
    {
        if ( !mFsConf.DeleteReposOnSchedule )
            return;

        mDeleteReposScheduler = new DatalayerFs.ReposDeletion.DeleteReposScheduler(
            mFsConf.UseOrganizations ,
            mFsConf.DeleteReposOnSchedule_GracePeriodDays ,
            mFsConf.CloudBlobReadCachePath ,
            mFsConf.CloudBlobWriteCachePath ,
            mStorageFiles , mDeleteBlobsFromCloud );

        mDeleteReposScheduler.Start();
    }

    /// <summary>
    /// Checks both the flag and the field, and clears the field after stopping, so a second call
    /// does nothing.
    /// </summary>
    void StopDeleteRepoScheduler()
    {
        if ( !mFsConf.DeleteReposOnSchedule )
            return;

        if ( mDeleteReposScheduler == null )
            return;

        mDeleteReposScheduler.Stop();
        mDeleteReposScheduler = null;
    }

    /// <summary>
    /// Backups start when either the data layer configuration or the server configuration enables
    /// them; the scheduler keeps at most MaxBackupsToKeep and reports to its own alert topic.
    /// </summary>
    void StartBackupScheduler( FsConf fsConf )
    {
        if ( !fsConf.EnableDailyBackups &&
            !Codice.CM.Server.ServerConf.Get().IsDailyBackupEnabled() )
            return;

        Codice.CM.Server.IActiveAlertTopic activeAlertTopic = mActiveAlertChannel.CreateTopic("Repository Backup");

        mBackupScheduler = new DatalayerFs.Backup.Scheduler.BackupScheduler(mStorageFiles, fsConf.MaxBackupsToKeep, activeAlertTopic);
        mBackupScheduler.Start();
    }

    /// <summary>
    /// Clearing the field after stopping makes repeated calls harmless.
    /// </summary>
    void StopBackupScheduler()
    {
        if ( mBackupScheduler == null )
            return;

        mBackupScheduler.Stop();
        mBackupScheduler = null;
    }

    void StartRegisterWritingActivity()
    {
        mRegisterWritingActivity.Start();
    }

    void StopRegisterWritingActivity()
    {
        mRegisterWritingActivity.Stop();
    }

    /// <summary>
    /// With workspaces and workbenches both disabled, the wrapper is built around a null cache
    /// rather than not built at all, so the callers always receive a wrapper object.
    /// </summary>
    static GetWorkspaceUvcsBlobMappingCache BuildGetWorkspaceUvcsBlobMappingCache(
        StorageFiles storageFiles,
        DatalayerFs.Caches.CachesContainer cachesContainer,
        DatalayerFs.Caches.RepositoryTypeCache repositoryTypeCache)
    {
        DatalayerFs.Caches.WorkspaceUvcsBlobMappingCache uvcsBlobMappingCache =
            Codice.CM.Server.ServerConf.Get().AreWorkspacesEnabled() ||
            Codice.CM.Server.ServerConf.Get().AreWorkbenchesEnabled() ?
                DatalayerFs.Caches.WorkspaceUvcsBlobMappingCache.Build(
                    storageFiles, cachesContainer,
                    Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer()) : null;

        return new GetWorkspaceUvcsBlobMappingCache(uvcsBlobMappingCache, repositoryTypeCache);
    }

    /// <summary>
    /// Same pattern: the inner Git LFS revisions cache exists only when workspaces or workbenches
    /// are enabled.
    /// </summary>
    static GetWorkspaceGitLfsRevisionsCache BuildGetWorkspaceGitLfsRevisionsCache(
        StorageFiles storageFiles,
        DatalayerFs.Caches.CachesContainer cachesContainer,
        DatalayerFs.Caches.RepositoryTypeCache repositoryTypeCache)
    {
        DatalayerFs.Caches.WorkspaceGitLfsRevisionsCache cache =
            Codice.CM.Server.ServerConf.Get().AreWorkspacesEnabled() ||
            Codice.CM.Server.ServerConf.Get().AreWorkbenchesEnabled() ?
                DatalayerFs.Caches.WorkspaceGitLfsRevisionsCache.Build(
                    storageFiles, cachesContainer,
                    Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer()) : null;

        return new GetWorkspaceGitLfsRevisionsCache(cache, repositoryTypeCache);
    }

    /// <summary>
    /// The inner blob reference cache exists only when the storage API is enabled, and the wrapper
    /// is always returned.
    /// </summary>
    static GetBlobReferenceCache BuildGetBlobReferenceCache(
        StorageFiles storageFiles,
        DatalayerFs.Caches.CachesContainer cachesContainer,
        DatalayerFs.Caches.RepositoryTypeCache repositoryTypeCache)
    {
        DatalayerFs.Caches.BlobReferenceCache cache =
            Codice.CM.Server.ServerConf.Get().IsStorageApiEnabled() ?
                DatalayerFs.Caches.BlobReferenceCache.Build(
                    storageFiles, cachesContainer,
                    Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer()) : null;

        return new GetBlobReferenceCache(cache, repositoryTypeCache);
    }

    /// <summary>
    /// One static logger shared by every instance, including the static Build path.
    /// </summary>
    static readonly Codice.LogWrapper.ILog mLog =
        Codice.LogWrapper.LogManager.GetLogger("datalayerfs");
}}
