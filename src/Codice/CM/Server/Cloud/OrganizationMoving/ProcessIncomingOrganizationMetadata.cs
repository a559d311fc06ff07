/*
 * Runs the metadata phase of receiving an organization from a source node. It downloads the
 * organization's metadata bundle from the source storage into a temp file, expands it into this
 * server's Jet, cloud config and devops locations, then builds the list of blobs to process for
 * the organization. Each stage is preceded by a status update sent to the source node, ending with
 * BlobListBuilt. The archive path is kept in a local so both the success path and the catch can
 * delete the file. Any failure raises an alert, removes a leftover archive, reports Errored to the
 * source and is rethrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server.Cloud.OrganizationMoving.Api;
using Codice.Client.BaseCommands;

using DatalayerFs.OrganizationMoving;

using ICSharpCode.SharpZipLib.Tar;
using DatalayerFs.Cloud;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public sealed class ProcessIncomingOrganizationMetadata
    {
        /// <summary>
        /// Builds the production pipeline. The status updater reports to the source node over REST
        /// and identifies this server by its public name and web admin base URI.
        /// </summary>
        public static ProcessIncomingOrganizationMetadata Build(
            ServerConf serverConf,
            IncomingOrganization incomingOrganization,
            NetworkResilientHttpClient httpClient,
            IActiveAlertTopic activeAlertTopic)
        {
            ServerPublicAccessInfo publicAccessInfo = serverConf.GetServerPublicAccessInfo();

            return new ProcessIncomingOrganizationMetadata(
                incomingOrganization,
                new UpdateSourceOrganizationStatus(
                    incomingOrganization,
                    new SourceNodeRestClient(httpClient),
                    publicAccessInfo.ServerName,
                    publicAccessInfo.BuildWebAdminBaseUri().ToString()),
                new DownloadMetadataBundle(),
                new ExpandMetadataBundle(),
                new BuildBlobsToProcessList(),
                activeAlertTopic);
        }

        /// <summary>
        /// Every stage is injected as an interface so download, expansion and blob listing can be
        /// replaced independently.
        /// </summary>
        public ProcessIncomingOrganizationMetadata(
            IncomingOrganization incomingOrganization,
            IUpdateSourceOrganizationStatus updateOrganizationStatus,
            IDownloadMetadataBundle downloadMetadataBundle,
            IExpandMetadataBundle expandMetadataBundle,
            IBuildBlobsToProcessList buildBlobsToProcessList,
            IActiveAlertTopic organizationMovingAlertTopic)
        {
            mIncomingOrganization = incomingOrganization;
            mUpdateOrganizationStatus = updateOrganizationStatus;
            mDownloadMetadataBundle = downloadMetadataBundle;
            mExpandMetadataBundle = expandMetadataBundle;
            mBuildBlobsToProcessList = buildBlobsToProcessList;
            mOrganizationMovingAlertTopic = organizationMovingAlertTopic;
        }

        public async Task ProcessAsync(
            uint organizationId,
            string operationId,
            CancellationToken cancellationToken = default)
        {
            // Stays empty until the download returns, which tells the catch whether there is an
            // archive file to clean up.
            string bundleZipPath = string.Empty;

            // Read sits outside the try, so a failing read reaches the caller without an alert or
            // an Errored status. The catch needs orgInfo to know which source URI to report to.
            IncomingOrganizationInfo orgInfo = mIncomingOrganization.Read(organizationId);

            try
            {
                CredentialsCache.Credentials storageCredentials =
                    mIncomingOrganization.Credentials.GetCredentials(orgInfo.SourceNodeName);

                // A cancellation detected here throws inside the try, so it still ends in an alert
                // and an Errored report from the catch.
                cancellationToken.ThrowIfCancellationRequested();

                await mUpdateOrganizationStatus.UpdateAsync(
                    organizationId,
                    orgInfo.SourceNodeUri,
                    IncomingOrganizationInfo.IncomingStatus.DownloadingBundle,
                    outgoingOrganizationErrors: null,
                    cancelOnConnectivityLost: true,
                    cancellationToken);

                // Downloads using the bundle blob key recorded in the incoming-organization record
                // and returns the local archive path.
                bundleZipPath = await mDownloadMetadataBundle.DownloadForOrganizationAsync(
                  organizationId, orgInfo.MetadataBundleBlobKey, storageCredentials, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                await mUpdateOrganizationStatus.UpdateAsync(
                   organizationId,
                   orgInfo.SourceNodeUri,
                   IncomingOrganizationInfo.IncomingStatus.ExpandingBundle,
                   outgoingOrganizationErrors: null,
                   cancelOnConnectivityLost: true,
                   cancellationToken);

                // Expansion is synchronous and removes its own extraction directory when done.
                mExpandMetadataBundle.ExpandForOrganization(
                   organizationId, bundleZipPath, operationId, cancellationToken);

                // The archive is deleted here only after a successful expansion; if expansion
                // throws, the catch deletes it instead.
                File.Delete(bundleZipPath);

                cancellationToken.ThrowIfCancellationRequested();

                await mUpdateOrganizationStatus.UpdateAsync(
                    organizationId,
                    orgInfo.SourceNodeUri,
                    IncomingOrganizationInfo.IncomingStatus.BuildingBlobList,
                    outgoingOrganizationErrors: null,
                    cancelOnConnectivityLost: true,
                    cancellationToken);

                // The blob list is built by the datalayer, keyed by organization and operation id.
                mBuildBlobsToProcessList.BuildForOrganization(organizationId, operationId, cancellationToken);

                // This final update still honours cancellationToken, so a cancellation here ends
                // in the catch with an Errored report.
                await mUpdateOrganizationStatus.UpdateAsync(
                   organizationId,
                   orgInfo.SourceNodeUri,
                   IncomingOrganizationInfo.IncomingStatus.BlobListBuilt,
                   outgoingOrganizationErrors: null,
                   cancelOnConnectivityLost: true,
                   cancellationToken);
            }
            catch (Exception ex)
            {
                mOrganizationMovingAlertTopic.Error(
                    "There was an error processing incoming organization metadata for organization {0}: {1}",
                    organizationId,
                    ex.Message);

                // The IsNullOrEmpty guard skips cleanup when the failure came before the download
                // returned a path.
                if (!string.IsNullOrEmpty(bundleZipPath) &&
                    File.Exists(bundleZipPath))
                {
                    File.Delete(bundleZipPath);
                }

                // Sent with CancellationToken.None and cancelOnConnectivityLost false so the
                // Errored status is attempted even after a cancellation.
                await mUpdateOrganizationStatus.UpdateAsync(
                    organizationId,
                    orgInfo.SourceNodeUri,
                    IncomingOrganizationInfo.IncomingStatus.Errored,
                    ex.Message,
                    cancelOnConnectivityLost: false,
                    CancellationToken.None);

                // Rethrows the original exception, unless the Errored update above threw first, in
                // which case that exception propagates.
                throw;
            }
        }

        /// <summary>
        /// Fetches the bundle to a local file and returns its path. ProcessAsync passes that path
        /// on to expansion and deletes the file afterwards.
        /// </summary>
        public interface IDownloadMetadataBundle
        {
            Task<string> DownloadForOrganizationAsync(
                uint organizationId,
                string metadataBundleBlobKey,
                CredentialsCache.Credentials storageCredentials,
                CancellationToken cancellationToken);
        }

        /// <summary>
        /// Unpacks a downloaded bundle into this server's storage for the organization.
        /// </summary>
        public interface IExpandMetadataBundle
        {
            void ExpandForOrganization(
                uint organizationId,
                string bundleZipPath,
                string operationId,
                CancellationToken cancellationToken);
        }

        /// <summary>
        /// Produces the list of blobs to process for the organization.
        /// </summary>
        public interface IBuildBlobsToProcessList
        {
            void BuildForOrganization(
                uint organizationId,
                string operationId,
                CancellationToken cancellationToken);
        }

        class DownloadMetadataBundle : IDownloadMetadataBundle
        {
            async Task<string> IDownloadMetadataBundle.DownloadForOrganizationAsync(
                uint orgId,
                string metadataBundleBlobKey,
                CredentialsCache.Credentials storageCredentials,
                CancellationToken cancellationToken)
            {
                // The path depends only on the organization id; for example, id 42 gives
                // outgoing-org_42.tar.br in the temp directory. That is why a stale file from an
                // earlier run for the same organization is removed first.
                string bundleZipPath = GetBundleZipPath(orgId);

                if (File.Exists(bundleZipPath))
                {
                    File.Delete(bundleZipPath);
                }

                // Maps Google, Azure, Amazon and Tencent credentials. Any other provider throws
                // InvalidOperationException before anything is downloaded.
                DownloadRequest downloadRequest = new DownloadRequest
                {
                    Provider = storageCredentials.Provider switch
                    {
                        CredentialsCache.Credentials.StorageProvider.Google => DownloadRequest.StorageProvider.Google,
                        CredentialsCache.Credentials.StorageProvider.Azure => DownloadRequest.StorageProvider.Azure,
                        CredentialsCache.Credentials.StorageProvider.Amazon => DownloadRequest.StorageProvider.Amazon,
                        CredentialsCache.Credentials.StorageProvider.Tencent => DownloadRequest.StorageProvider.Tencent,
                        _ => throw new InvalidOperationException("Only Google and Azure are supported at the moment"),
                    },
                    ServerId = storageCredentials.ServerId,
                    BucketName = storageCredentials.BucketName,
                    BlobKey = metadataBundleBlobKey,
                    Base64Credentials = storageCredentials.Base64Credentials,
                };

                var downloadMetadataBundle =
                    Codice.CM.Data.Datalayer.Fs().GetDownloadMetadataBundle(orgId, downloadRequest);
                // The datalayer downloader writes the bundle to bundleZipPath, which is then
                // returned to ProcessAsync.
                await downloadMetadataBundle.DownloadAsync(bundleZipPath, cancellationToken);

                return bundleZipPath;
            }

            static string GetBundleZipPath(uint orgId)
            {
                return Path.Combine(Path.GetTempPath(), $"outgoing-org_{orgId}.tar.br");
            }
        }

        class ExpandMetadataBundle : IExpandMetadataBundle
        {
            void IExpandMetadataBundle.ExpandForOrganization(
                uint organizationId,
                string bundleZipPath,
                string operationId,
                CancellationToken cancellationToken)
            {
                // Extraction goes to a per-organization temp directory, for example
                // incoming-org_42 for id 42. The finally block removes it whether the copy
                // succeeds or not.
                string destinationDirectoryPath = GetDestinationDirectoryPath(organizationId);
                try
                {
                    CopyBundleContents(
                        organizationId,
                        UnzipBundleContents(
                            bundleZipPath, destinationDirectoryPath),
                        operationId,
                        cancellationToken);
                }
                finally
                {
                    // SafeDeleteDirectory never throws, so a cleanup failure cannot hide an
                    // exception raised by the unzip or the copy.
                    SafeDeleteDirectory(destinationDirectoryPath);
                }
            }

            static string UnzipBundleContents(string sourceZipPath, string destinationDirectoryPath)
            {
                // Clears leftovers from an earlier run so the extracted tree contains only this
                // bundle.
                if (Directory.Exists(destinationDirectoryPath))
                {
                    Directory.Delete(destinationDirectoryPath, true);
                }

                Directory.CreateDirectory(destinationDirectoryPath);

                // The archive is a tar stream compressed with Brotli. The file is decompressed on
                // the fly and each tar entry is extracted under the destination directory.
                using (FileStream fs = File.OpenRead(sourceZipPath))
                using (BrotliStream brs = new BrotliStream(fs, CompressionMode.Decompress))
                using (TarArchive tarArchive = TarArchive.CreateInputTarArchive(brs))
                {
                    tarArchive.ExtractContents(destinationDirectoryPath);
                }

                // The first top-level directory of the extracted tree is taken as the bundle root.
                // If extraction produced no directory, First throws InvalidOperationException.
                return Directory.GetDirectories(destinationDirectoryPath).First();
            }

            static void CopyBundleContents(
                uint organizationId,
                string bundleDirectoryPath,
                string operationId,
                CancellationToken cancellationToken)
            {
                // The organization folder name selects the organization's subfolder in both the
                // jet and cloudconfig trees of the bundle, and in the devops tree below.
                string orgFolder = OrganizationFolder.Get(organizationId);

                string jetOrganizationDirPath = Path.Combine(bundleDirectoryPath, "jet", orgFolder);
                string cloudConfigRootDirPath = Path.Combine(bundleDirectoryPath, "cloudconfig", orgFolder);

                // Jet metadata is handed to the datalayer, which copies it in with the operation
                // id; the cloud config files are copied directly below.
                Codice.CM.Data.Datalayer.Fs().GetProcessOrgMetadataForOrgMoving().CopyFromBundleToJet(
                    organizationId, jetOrganizationDirPath, operationId);

                string cloudConfigOrganizationDirPath =
                    Codice.CM.Server.Cloud.CloudConfigFolder.GetCloudConfigFolderForOrganization(organizationId);

                // The local cloud config folder is deleted and recreated so it ends up an exact
                // copy of the bundle's, with no files left from before.
                if (Directory.Exists(cloudConfigOrganizationDirPath))
                {
                    Directory.Delete(cloudConfigOrganizationDirPath, true);
                }

                Directory.CreateDirectory(cloudConfigOrganizationDirPath);

                Codice.Utils.CopyDirectoryRecurse.Copy(
                    cloudConfigRootDirPath, cloudConfigOrganizationDirPath, cancellationToken);

                // The source bundles the devops files inside the organization's cloud config.
                string devopsRootDirPath = Path.Combine(cloudConfigRootDirPath, "devops", orgFolder);
                // If the bundle has no devops folder for this organization, the local devops
                // folder is left untouched.
                if (!Directory.Exists(devopsRootDirPath))
                {
                    return;
                }

                string devopsOrgDirPath = Codice.CM.Server.Devops.DevopsOrganizationPath.Get(
                    organizationId,
                    Codice.CM.Server.Devops.DevopsStoragePath.Get());
                // Like the cloud config, the local devops folder is replaced wholesale rather than
                // merged.
                if (Directory.Exists(devopsOrgDirPath))
                {
                    Directory.Delete(devopsOrgDirPath, true);
                }

                Directory.CreateDirectory(devopsOrgDirPath);

                Codice.Utils.CopyDirectoryRecurse.Copy(
                    devopsRootDirPath, devopsOrgDirPath, cancellationToken);
            }

            /// <summary>
            /// Logs and swallows any exception, including one for a directory that does not exist,
            /// because it runs from a finally block.
            /// </summary>
            static void SafeDeleteDirectory(string directoryPath)
            {
                try
                {
                    Directory.Delete(directoryPath, true);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Could not delete directory {0}: {1}", directoryPath, ex.Message);
                }
            }

            static string GetDestinationDirectoryPath(uint orgId)
            {
                return Path.Combine(Path.GetTempPath(), "incoming-org_" + orgId);
            }
        }

        /// <summary>
        /// Delegates entirely to the datalayer's blob list builder for organization moving.
        /// </summary>
        class BuildBlobsToProcessList : IBuildBlobsToProcessList
        {
            void IBuildBlobsToProcessList.BuildForOrganization(
                uint organizationId,
                string operationId,
                CancellationToken cancellationToken)
            {
                Codice.CM.Data.Datalayer.Fs()
                    .GetBuildBlobListForOrganizationMoving()
                    .Build(organizationId, operationId, cancellationToken);
            }
        }

        /// <summary>
        /// Set once in the constructor; working paths are derived from the organization id on each
        /// call rather than stored.
        /// </summary>
        readonly IncomingOrganization mIncomingOrganization;
        readonly IUpdateSourceOrganizationStatus mUpdateOrganizationStatus;
        readonly IDownloadMetadataBundle mDownloadMetadataBundle;
        readonly IExpandMetadataBundle mExpandMetadataBundle;
        readonly IBuildBlobsToProcessList mBuildBlobsToProcessList;

        readonly IActiveAlertTopic mOrganizationMovingAlertTopic;

        /// <summary>
        /// Used by SafeDeleteDirectory, whose failures are logged rather than thrown.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("ProcessIncomingOrganizationMetadata");
    }
}
