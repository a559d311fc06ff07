/*
 * Turns a DownloadRequest into the IDownloadMetadataBundle for the provider it names, passing on
 * the shared download throttle.
 */
using System;
using System.Text;
using Codice.CM.Server;

namespace DatalayerFs.OrganizationMoving
{
    public static class BuildDownloadMetadataBundle
    {
        public static IDownloadMetadataBundle Build(
            uint orgId,
            DownloadRequest downloadRequest,
            Throttle downloadThrottle,
            string cloudBaseUri)
        {
            // The credentials are decoded from Base64 and then UTF-8 before the provider is
            // checked, so malformed Base64 raises a FormatException even for an unsupported
            // provider. The Azure branch receives this same decoded text as its storage connection
            // string.
            string googleCloudPrivateKeyContent = Encoding.UTF8.GetString(Convert.FromBase64String(downloadRequest.Base64Credentials));

            // Amazon and Tencent reach the default branch and throw.
            return downloadRequest.Provider switch
            {
                DownloadRequest.StorageProvider.Google => new DownloadMetadataBundleFromGoogle(
                    googleCloudPrivateKeyContent,
                    downloadRequest.BucketName,
                    downloadRequest.BlobKey,
                    downloadThrottle,
                    cloudBaseUri),
                DownloadRequest.StorageProvider.Azure => new DownloadMetadataBundleFromAzure(
                    googleCloudPrivateKeyContent,
                    downloadRequest.ServerId,
                    orgId,
                    downloadRequest.BlobKey,
                    downloadThrottle),
                _ => throw new InvalidOperationException("Only Google and Azure are supported at the moment"),
            };
        }
    }
}
