using System;
using System.Collections.Generic;
using System.Net.Http;

using Google.Apis.Auth.OAuth2;

using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using Codice.Utils.Buffers;

using DatalayerFs.Caches;
using DatalayerFs.Cloud;
using DatalayerFs.Cloud.Google;

namespace DatalayerFs
{
    /// <summary>
    /// The blobs still stored in Collaborate: searching the repositories that have them, fixing
    /// the usage of the organizations migrated from there, and the thread that migrates them.
    /// </summary>
    public partial class FsDatalayer
    {
        /// <summary>
        /// Returns null unless the configured cloud provider is Google, because the usage of
        /// the revisions created after the migration is read from the Google bucket.
        /// </summary>
        internal FixCollaborateMigratedOrgUsage GetFixCollaborateMigratedOrgUsage()
        {
            GetSizeOnGoogle getSizeOnGoogle = mSizeOnCloud as GetSizeOnGoogle;
            if (getSizeOnGoogle == null)
                return null;

            return new FixCollaborateMigratedOrgUsage(
                mStorageFiles, getSizeOnGoogle, BuildCollabBlobIndexCache());
        }

        public List<StoreReposToMigrateBlobsFromCollab.MigrationRequest> SearchRepositoriesWithCollabBlobs(
            uint orgId)
        {
            return DatalayerFs.Cloud.SearchRepositoriesWithCollabBlobs.Search(orgId, mStorageFiles);
        }

        /// <summary>
        /// Starts migrating the repositories saved by the search of pending Collab blobs. A
        /// throttle limit of zero or less uses the jet.conf migrate throttle. A thread started
        /// before is stopped first, so only one runs at a time.
        /// </summary>
        public void StartCollabMigratorThread(int throttleLimit)
        {
            StoreReposToMigrateBlobsFromCollab storeRepos = StoreReposToMigrateBlobsFromCollabService.Get();
            if (storeRepos == null)
                throw new Exception("The StoreReposToMigrateBlobsFromCollab service is still not initialized");

            if (mUploadWriteCacheToCloud == null)
                throw new Exception("Cloud storage is not configured");

            if (string.IsNullOrEmpty(mFsConf.CloudPrivateKeyFile_Google))
                throw new Exception("Google Cloud credentials not configured on jet.conf file");

            if (mFsConf.CloudCollabBuckets_Google.Length == 0)
                throw new Exception("No Collab buckets configured on jet.conf file");

            Throttle throttle = throttleLimit > 0 ?
                BuildThrottle.Build(throttleLimit, "migrate") :
                mCloudMigrateBlobThrottle;

            if (throttle == null)
                throw new Exception("No throttle for migrating blobs from Collab");

            lock (mCollabMigratorLock)
            {
                if (mCollabHttpClient == null)
                {
                    mCollabHttpClient = new HttpClient();
                    mCollabHttpClient.BaseAddress = new Uri(GoogleConstants.GetApiBaseUri(mFsConf.CloudBaseUri));
                    // Kept in mHttpClients so that CloseAllFiles disposes it.
                    mHttpClients.Add(mCollabHttpClient);
                }

                MigrateAllPendingBlobsFromCollab migrateAll = new MigrateAllPendingBlobsFromCollab(
                    mCollabHttpClient,
                    CollabBucketBaseUri.BuildForBuckets(mFsConf.CloudCollabBuckets_Google),
                    throttle,
                    GoogleCredential.FromFile(mFsConf.CloudPrivateKeyFile_Google)
                        .CreateScoped(GoogleConstants.GoogleDefaultScopes),
                    BuildCollabBlobIndexCache(),
                    mFsConf.EnableCaches ?
                        mRevisionIndexCache :
                        RevisionIndexCache.Build(
                            mStorageFiles, new CachesContainer(),
                            ServerConf.Get().IsMultiInstanceServer()),
                    mStorageFiles,
                    mUploadWriteCacheToCloud,
                    FlexibleBufferPool.Shared,
                    new MigrateAllPendingBlobsFromCollab.NotifyProgress(),
                    mActiveAlertChannel.CreateTopic("Migrate blobs from Collab"));

                if (mCollabMigratorThread != null)
                    mCollabMigratorThread.Stop(TimeSpan.FromSeconds(COLLAB_MIGRATOR_STOP_SECONDS));

                mCollabMigratorThread = MigrateBlobsFromCollabThread.Start(
                    storeRepos, migrateAll,
                    mFsConf.CloudBlobWriteCachePath, mFsConf.CloudBlobReadCachePath);
            }
        }

        public void StopCollabMigratorThread(int timeoutSeconds)
        {
            lock (mCollabMigratorLock)
            {
                if (mCollabMigratorThread == null)
                    return;

                mCollabMigratorThread.Stop(TimeSpan.FromSeconds(timeoutSeconds));
                mCollabMigratorThread = null;
            }
        }

        /// <summary>
        /// Like the other index caches: the shared container with caches enabled, a throwaway one
        /// otherwise.
        /// </summary>
        CollabBlobIndexCache BuildCollabBlobIndexCache()
        {
            return CollabBlobIndexCache.Build(
                mStorageFiles,
                mFsConf.EnableCaches ? mCachesContainer : new CachesContainer(),
                ServerConf.Get().IsMultiInstanceServer());
        }

        const int COLLAB_MIGRATOR_STOP_SECONDS = 120;

        readonly object mCollabMigratorLock = new object();
        HttpClient mCollabHttpClient;
        MigrateBlobsFromCollabThread mCollabMigratorThread;
    }
}
