/*
 * Uploads one bundle file as an object in the configured Google bucket and returns where it went,
 * with the key file's content encoded in base64. Each call reads the key file again, builds a
 * credential and a storage client against cloudBaseUri, and derives the object name from the
 * server id, organization id and bundle file name. Uploads share a throttle: a slot is awaited
 * before the file is opened and released in a finally block.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Codice.CM.Server;
using DatalayerFs.Cloud.Google;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;

namespace DatalayerFs.OrganizationMoving
{
    /// <summary>
    /// Uploads a metadata bundle file to the Google bucket, under the organization prefix. The
    /// result carries the private key content as its credentials, which
    /// DownloadMetadataBundleFromGoogle uses to read the same object back.
    /// </summary>
    public sealed class UploadMetadataBundleToGoogle(
        string googleCloudPrivateKeyFile,
        string bucketName,
        string serverId,
        uint orgId,
        Throttle uploadThrottle,
        string cloudBaseUri) : IUploadMetadataBundle
    {
        async Task<UploadResult> IUploadMetadataBundle.UploadAsync(
            string bundlePath,
            CancellationToken cancellationToken)
        {
            // The key file is read and parsed before the throttle wait, so a missing or malformed
            // key fails the call without taking an upload slot.
            string privateKeyContent = await File.ReadAllTextAsync(
                mGoogleCloudPrivateKeyFile, cancellationToken);

            GoogleCredential credential = GoogleCredential.FromJson(privateKeyContent);
            StorageClient storageClient = GoogleConstants.BuildStorageClient(credential, cloudBaseUri);

            string blobKey = GoogleBlobKey.GetMetadataBundleKey(
                mServerId, mOrgId, Path.GetFileName(bundlePath));

            // The wait sits outside the try, so a cancelled wait does not release a slot it never
            // held.
            await mUploadThrottle.WaitAsync(cancellationToken);

            try
            {
                await using FileStream fs = File.OpenRead(bundlePath);
                await storageClient.UploadObjectAsync(
                    mBucketName,
                    blobKey,
                    CONTENT_TYPE,
                    fs,
                    cancellationToken: cancellationToken);
            }
            finally
            {
                mUploadThrottle.Release();
            }

            return new UploadResult
            {
                BucketName = mBucketName,
                ServerId = mServerId,
                BlobKey = blobKey,
                Provider = UploadResult.StorageProvider.Google,
                Base64Credentials = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(privateKeyContent)),
            };
        }

        /// <summary>
        /// Every bundle is sent with this generic binary content type.
        /// </summary>
        const string CONTENT_TYPE = "application/octet-stream";

        readonly string mGoogleCloudPrivateKeyFile = googleCloudPrivateKeyFile;
        readonly string mBucketName = bucketName;
        readonly string mServerId = serverId;
        readonly uint mOrgId = orgId;
        readonly Throttle mUploadThrottle = uploadThrottle;
    }
}
