/*
 * Downloads a metadata bundle blob from the organization's Azure container into a local file, with
 * a shared throttle limiting concurrent downloads.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Storage.Blobs;
using Codice.CM.Server;
using DatalayerFs.Cloud.Azure;

namespace DatalayerFs.OrganizationMoving
{
    public sealed class DownloadMetadataBundleFromAzure(
        string storageConnectionString,
        string serverId,
        uint orgId,
        string metadataBundleBlobKey,
        Throttle downloadThrottle) : IDownloadMetadataBundle
    {
        async Task IDownloadMetadataBundle.DownloadAsync(
            string destinationFilePath,
            CancellationToken cancellationToken)
        {
            BlobServiceClient blobServiceClient = new(mStorageConnectionString);
            BlobContainerClient blobContainerClient = AzureOrganizationContainerClient.Get(
                    mServerId, mOrgId, blobServiceClient);

            BlobClient blobClient = blobContainerClient.GetBlobClient(mMetadataBundleBlobKey);

            // A throttle slot is taken only after the clients are built. It is released in
            // finally, so a failed or cancelled download does not keep the slot.
            await mDownloadThrottle.WaitAsync(cancellationToken);

            try
            {
                // File.Create truncates any existing file at the destination. The stream is
                // disposed before the throttle is released.
                await using FileStream fs = File.Create(destinationFilePath);
                await blobClient.DownloadToAsync(fs, cancellationToken);
            }
            finally
            {
                mDownloadThrottle.Release();
            }
        }

        readonly string mStorageConnectionString = storageConnectionString;
        readonly string mServerId = serverId;
        readonly uint mOrgId = orgId;
        readonly string mMetadataBundleBlobKey = metadataBundleBlobKey;
        readonly Throttle mDownloadThrottle = downloadThrottle;
    }
}
