/*
 * Downloads a metadata bundle object from a Google Cloud Storage bucket into a local file, using
 * key content held in memory and limiting concurrent downloads through a shared throttle.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Codice.CM.Server;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;

namespace DatalayerFs.OrganizationMoving
{
    public sealed class DownloadMetadataBundleFromGoogle(
        string googleCloudPrivateKeyContent,
        string bucketName,
        string metadataBundleBlobKey,
        Throttle downloadThrottle,
        string cloudBaseUri) : IDownloadMetadataBundle
    {
        async Task IDownloadMetadataBundle.DownloadAsync(
            string destinationFilePath,
            CancellationToken cancellationToken)
        {
            // GoogleCredential is loaded from a file here, so the key content is first written to
            // a randomly named file in the temp folder.
            string tempCredentialsFilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            await File.WriteAllTextAsync(
                tempCredentialsFilePath,
                mGoogleCloudPrivateKeyContent,
                cancellationToken);

            try
            {
                GoogleCredential credential = await GoogleCredential
                    .FromFileAsync(tempCredentialsFilePath, cancellationToken);

                StorageClient storageClient = DatalayerFs.Cloud.Google.GoogleConstants.BuildStorageClient(
                    credential, cloudBaseUri);

                // The throttle covers only the download itself, not loading the credential or
                // creating the client.
                await mDownloadThrottle.WaitAsync(cancellationToken);

                try
                {
                    await using FileStream fs = File.Create(destinationFilePath);
                    await storageClient.DownloadObjectAsync(
                        mBucketName,
                        mMetadataBundleBlobKey,
                        fs,
                        cancellationToken: cancellationToken);
                }
                finally
                {
                    mDownloadThrottle.Release();
                }
            }
            finally
            {
                // The temporary key file is deleted whether loading the credential, creating the
                // client or the download succeeds or throws.
                File.Delete(tempCredentialsFilePath);
            }
        }

        readonly string mGoogleCloudPrivateKeyContent = googleCloudPrivateKeyContent;
        readonly string mBucketName = bucketName;
        readonly string mMetadataBundleBlobKey = metadataBundleBlobKey;
        readonly Throttle mDownloadThrottle = downloadThrottle;
    }
}
