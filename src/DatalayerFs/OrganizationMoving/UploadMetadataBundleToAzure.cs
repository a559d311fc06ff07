/*
 * Uploads one bundle file as a blob in the organization's container and returns where it went,
 * with the connection string encoded in base64. The blob client and container are built on every
 * call from the stored connection string, server id and organization id. A shared throttle bounds
 * concurrent uploads: a slot is awaited before the file is opened and returned in a finally block,
 * even when the upload fails.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Codice.CM.Server;
using DatalayerFs.Cloud.Azure;

namespace DatalayerFs.OrganizationMoving
{
    /// <summary>
    /// Uploads a metadata bundle file to the organization's Azure container. The result carries
    /// the connection string as its credentials, which DownloadMetadataBundleFromAzure uses to
    /// read the same blob back.
    /// </summary>
    public sealed class UploadMetadataBundleToAzure(
        string storageConnectionString,
        string serverId,
        uint orgId,
        Throttle uploadThrottle) : IUploadMetadataBundle
    {
        async Task<UploadResult> IUploadMetadataBundle.UploadAsync(
            string bundlePath,
            CancellationToken cancellationToken)
        {
            BlobServiceClient blobServiceClient = new(mStorageConnectionString);
            BlobContainerClient blobContainerClient = AzureOrganizationContainerClient.Get(
                mServerId, mOrgId, blobServiceClient);

            // Only the file name goes into the key, so two bundles with the same file name in
            // different folders map to the same blob, and overwrite: true replaces it.
            string blobKey = AzureBlobKey.GetMetadataBundleKey(Path.GetFileName(bundlePath));
            BlobClient blobClient = blobContainerClient.GetBlobClient(blobKey);

            // The wait sits outside the try, so a cancelled wait never calls Release for a slot it
            // did not get.
            await mUploadThrottle.WaitAsync(cancellationToken);

            try
            {
                await using FileStream fs = File.OpenRead(bundlePath);
                await blobClient.UploadAsync(fs, overwrite: true, cancellationToken);
            }
            finally
            {
                mUploadThrottle.Release();
            }

            return new UploadResult
            {
                BucketName = blobContainerClient.Name,
                ServerId = mServerId,
                BlobKey = blobKey,
                Provider = UploadResult.StorageProvider.Azure,
                Base64Credentials = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(mStorageConnectionString)),
            };
        }

        readonly string mStorageConnectionString = storageConnectionString;
        readonly string mServerId = serverId;
        readonly uint mOrgId = orgId;
        readonly Throttle mUploadThrottle = uploadThrottle;
    }
}
