/*
 * Turns the cloud blob settings of an FsConf into the set of cloud operations the data layer uses:
 * download, upload, delete, exist, size, orphan cleanup and the prefix of a repository's blobs.
 * Build counts the configured providers, returns with every output null when there are none,
 * throws when there are several, and otherwise fills the outputs from one provider branch. The
 * branches share one client per provider and one server id. The client that needs disposing goes
 * back through disposableCloudClient, and HTTP clients go into the caller's list.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

using Amazon.S3;
using Azure.Storage.Blobs;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using DatalayerFs.Cloud;
using DatalayerFs.Cloud.Azure;
using DatalayerFs.Cloud.Google;
using DatalayerFs.Cloud.S3;
using DatalayerFs.Cloud.Tencent;

namespace DatalayerFs
{
    internal static class BuildCloudProviderCapabilities
    {
        /// <summary>
        /// Builds the capabilities of the one cloud provider that jet.conf configures (S3, Azure,
        /// Google or Tencent). With none, every capability comes out null and blobs stay in the
        /// storage; more than one is a configuration error. Each capability uses its own throttle,
        /// or the global one when its own is not set. HTTP clients built here go to httpClients,
        /// so that their owner disposes them.
        /// </summary>
        internal static void Build(
            FsConf fsConf,
            Throttle globalThrottle,
            Throttle uploadThrottle,
            Throttle downloadThrottle,
            Throttle deleteThrottle,
            Throttle existThrottle,
            List<HttpClient> httpClients,
            bool bCheckServerId,
            out IDisposable disposableCloudClient,
            out IDownloadFromCloud downloadFromCloud,
            out UploadWriteCacheToCloud.IUploadToCloud uploadToCloud,
            out DeleteBlobsFromCloud.IDeleteFromCloud deleteFromCloud,
            out IExistOnCloud existOnCloud,
            out IGetSizeOnCloud getSizeOnCloud,
            out ICleanupOrphanBlobsFromCloud cleanupOrphanBlobsFromCloud,
            out Func<string, uint, RepId, string> calculateOrgIdRepIdPrefix)
        {
            // The no-provider return comes right after this, and C# requires every out parameter
            // to be assigned before any return, so they all start as null.
            disposableCloudClient = null;
            downloadFromCloud = null;
            uploadToCloud = null;
            deleteFromCloud = null;
            existOnCloud = null;
            getSizeOnCloud = null;
            cleanupOrphanBlobsFromCloud = null;
            calculateOrgIdRepIdPrefix = null;

            // Each provider counts as configured when its key setting is not empty: the bucket for
            // S3, Google and Tencent, and the connection string for Azure.
            bool bS3 = !string.IsNullOrEmpty(fsConf.CloudBucket_S3);
            bool bAzure = !string.IsNullOrEmpty(fsConf.CloudConnectionString_Azure);
            bool bGoogle = !string.IsNullOrEmpty(fsConf.CloudBucket_Google);
            bool bTencent = !string.IsNullOrEmpty(fsConf.CloudBucket_Tencent);

            // For example, an S3 bucket and a Google bucket both set gives 2, which throws below.
            int providers = (bS3 ? 1 : 0) + (bAzure ? 1 : 0) + (bGoogle ? 1 : 0) + (bTencent ? 1 : 0);

            if (providers == 0)
                return;

            if (providers > 1)
                throw new NotSupportedException(
                    "The jet.conf file configures more than one cloud blob provider; configure only one.");

            // The server id is checked only once a provider is known to be configured, and only
            // when the caller asks for it.
            if (bCheckServerId)
                CheckValidServerIdIfNeeded(fsConf.UseOrganizations, fsConf.ServerId);

            string serverId = fsConf.ServerId;
            // A null per-operation throttle falls back to the global one. In every branch the size
            // queries use globalThrottle directly.
            Throttle upload = uploadThrottle ?? globalThrottle;
            Throttle download = downloadThrottle ?? globalThrottle;
            Throttle delete = deleteThrottle ?? globalThrottle;
            Throttle exist = existThrottle ?? globalThrottle;

            if (bS3)
            {
                mLog.InfoFormat("Cloud blobs: S3 bucket {0}", fsConf.CloudBucket_S3);

                AmazonS3Client client = BuildS3Client.BuildClient(
                    fsConf.CloudAccessKeyId_S3, fsConf.CloudSecretAccessKey_S3, fsConf.CloudRegion_S3);
                string bucket = fsConf.CloudBucket_S3;

                // One deleter instance serves as both deleteFromCloud and
                // cleanupOrphanBlobsFromCloud, so deletes and orphan cleanup go through the same
                // throttle and client.
                DeleteFromS3 deleter = new DeleteFromS3(serverId, bucket, delete, client);

                // The S3 client is handed out for disposal, and every S3 operation built here
                // shares it.
                disposableCloudClient = client;
                downloadFromCloud = new DownloadFromS3(serverId, bucket, download, client);
                uploadToCloud = new UploadToS3(serverId, bucket, upload, client);
                deleteFromCloud = deleter;
                cleanupOrphanBlobsFromCloud = deleter;
                existOnCloud = new ExistsOnS3(serverId, bucket, exist, client);
                getSizeOnCloud = new GetSizeOnS3(serverId, bucket, globalThrottle, client);
                calculateOrgIdRepIdPrefix = S3BlobKey.GetRepBlobsFolderPrefix;
                return;
            }

            if (bAzure)
            {
                // Nothing is assigned to disposableCloudClient in this branch, so it stays null
                // for Azure.
                mLog.Info("Cloud blobs: Azure storage account");

                BlobServiceClient client = BuildAzureClient.Build(fsConf.CloudConnectionString_Azure);

                DeleteFromAzure deleter = new DeleteFromAzure(serverId, delete, client);

                downloadFromCloud = new DownloadFromAzure(serverId, download, client);
                uploadToCloud = new UploadToAzure(serverId, upload, client);
                deleteFromCloud = deleter;
                cleanupOrphanBlobsFromCloud = deleter;
                existOnCloud = new ExistsOnAzure(serverId, exist, client);
                getSizeOnCloud = new GetSizeOnAzure(serverId, globalThrottle, client);
                // The lambda fits the three-argument prefix signature but uses only repId, so the
                // server id and organization id play no part in the Azure prefix.
                calculateOrgIdRepIdPrefix = (server, orgId, repId) => AzureBlobKey.GetRepositoryBlobsPrefix(repId);
                return;
            }

            if (bGoogle)
            {
                mLog.InfoFormat("Cloud blobs: Google bucket {0}", fsConf.CloudBucket_Google);

                // This one credential is used unscoped for the storage client and, when the HTTP
                // API is on, scoped for the HTTP operations.
                GoogleCredential credential = GoogleCredential.FromFile(fsConf.CloudPrivateKeyFile_Google);
                StorageClient client = GoogleConstants.BuildStorageClient(credential, fsConf.CloudBaseUri);
                string bucket = fsConf.CloudBucket_Google;

                DeleteFromGoogle deleter = new DeleteFromGoogle(serverId, bucket, delete, client);

                disposableCloudClient = client;
                deleteFromCloud = deleter;
                cleanupOrphanBlobsFromCloud = deleter;
                existOnCloud = new ExistsOnGoogle(serverId, bucket, exist, client);
                getSizeOnCloud = new GetSizeOnGoogle(serverId, bucket, globalThrottle, client);
                calculateOrgIdRepIdPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix;

                // The HTTP API setting changes only download and upload. Delete, exist, size and
                // cleanup keep using the StorageClient assigned above.
                if (fsConf.CloudUseHttpApi_Google)
                {
                    HttpClient httpClient = new HttpClient();
                    httpClient.BaseAddress = new Uri(GoogleConstants.GetApiBaseUri(fsConf.CloudBaseUri));
                    // The HttpClient is not handed out through disposableCloudClient. The
                    // httpClients list is the only path to its disposal.
                    httpClients.Add(httpClient);

                    // The HTTP calls ask the credential for a token themselves: it needs the scopes.
                    GoogleCredential scoped = credential.CreateScoped(GoogleConstants.GoogleDefaultScopes);
                    downloadFromCloud = new DownloadFromGoogleHttp(httpClient, serverId, bucket, download, scoped);
                    uploadToCloud = new UploadToGoogleHttp(httpClient, serverId, bucket, upload, scoped);
                    return;
                }

                downloadFromCloud = new DownloadFromGoogle(serverId, bucket, download, client);
                uploadToCloud = new UploadToGoogle(serverId, bucket, upload, client);
                return;
            }

            // Reaching this point means exactly one provider is set and the S3, Azure and Google
            // branches all returned, so Tencent is the configured one.
            mLog.InfoFormat("Cloud blobs: Tencent bucket {0}", fsConf.CloudBucket_Tencent);

            TencentClient tencentClient = TencentClient.Build(
                fsConf.CloudBucket_Tencent, fsConf.CloudRegion_Tencent,
                fsConf.CloudSecretId_Tencent, fsConf.CloudSecretKey_Tencent, fsConf.CloudBaseUri);

            // Of the four deleters, only the Tencent one is given a buffer pool, the shared
            // FlexibleBufferPool.
            DeleteFromTencent tencentDeleter = new DeleteFromTencent(
                serverId, delete, tencentClient, FlexibleBufferPool.Shared);

            disposableCloudClient = tencentClient;
            downloadFromCloud = new DownloadFromTencent(serverId, download, tencentClient);
            uploadToCloud = new UploadToTencent(serverId, upload, tencentClient);
            deleteFromCloud = tencentDeleter;
            cleanupOrphanBlobsFromCloud = tencentDeleter;
            existOnCloud = new ExistsOnTencent(serverId, exist, tencentClient);
            getSizeOnCloud = new GetSizeOnTecent(serverId, globalThrottle, tencentClient);
            calculateOrgIdRepIdPrefix = TencentBlobKey.GetRepBlobsFolderPrefix;
        }

        /// <summary>
        /// With organizations on, no check is made. Otherwise the server id must be a valid cloud
        /// folder name, or the assertion fails and names the bad value.
        /// </summary>
        static void CheckValidServerIdIfNeeded(
            bool useOrganizations,
            string serverId)
        {
            if (useOrganizations)
                return;

            // The message carries both the rejected value and the rule text from
            // GetValidValueMessage, so one failed assertion tells what to change in jet.conf.
            CmAssert.AssertTrue(
                CloudFolderName.IsValidValue(serverId),
                string.Format("The 'serverid' value in the jet.conf file is not a valid one: '{0}'.\n", serverId)
                + CloudFolderName.GetValidValueMessage(serverId));
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
