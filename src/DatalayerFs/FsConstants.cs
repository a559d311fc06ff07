/*
 * Gives each cloud setting a nested class whose OLD_KEY is the key name FsConfParser uses for it,
 * so callers reach a key as FsConstants.Setting.OLD_KEY. Every constant aliases an FsConfParser
 * constant and holds no literal of its own, so a changed parser key changes here too. Being const,
 * each value is fixed in its callers at compile time.
 */
namespace DatalayerFs
{
    /// <summary>
    /// The cloud keys of a jet.conf-style file, as FsConfParser reads them: OLD_KEY is the
    /// key name that file uses.
    /// </summary>
    internal static class FsConstants
    {
        /// <summary>
        /// The cloud folder name is read from the parser's server id key, not from a key named
        /// after a folder.
        /// </summary>
        internal static class CloudFolderName
        {
            internal const string OLD_KEY = FsConfParser.SERVER_ID_KEY;
        }

        internal static class CloudAzureConnection
        {
            internal const string OLD_KEY = FsConfParser.CLOUD_CONNECTION_STRING_AZURE;
        }

        /// <summary>
        /// The S3 settings follow: access key id, secret access key, region and bucket, each under
        /// a separate key.
        /// </summary>
        internal static class CloudS3AccessKeyId
        {
            internal const string OLD_KEY = FsConfParser.CLOUD_ACCESS_KEY_ID_S3;
        }

        internal static class CloudSecretAccessKeyS3
        {
            internal const string OLD_KEY = FsConfParser.CLOUD_SECRET_ACCESS_KEY_S3;
        }

        internal static class CloudRegionS3
        {
            internal const string OLD_KEY = FsConfParser.CLOUD_REGION_KEY_S3;
        }

        internal static class CloudBucketS3
        {
            internal const string OLD_KEY = FsConfParser.CLOUD_BUCKET_S3;
        }

        /// <summary>
        /// The Google settings are the bucket and the private key file path.
        /// </summary>
        internal static class GoogleCloudBucket
        {
            internal const string OLD_KEY = FsConfParser.GOOGLE_CLOUD_BUCKET_KEY;
        }

        internal static class GoogleCloudPrivateKeyFile
        {
            internal const string OLD_KEY = FsConfParser.GOOGLE_CLOUD_PRIVATE_KEY_FILE;
        }

        /// <summary>
        /// The Tencent settings mirror the S3 ones: secret id, secret key, bucket and region.
        /// </summary>
        internal static class CloudSecretIdTencent
        {
            internal const string OLD_KEY = FsConfParser.CLOUD_SECRET_ID_TENCENT;
        }

        internal static class CloudSecretKeyTencent
        {
            internal const string OLD_KEY = FsConfParser.CLOUD_SECRET_KEY_TENCENT;
        }

        internal static class CloudBucketTencent
        {
            internal const string OLD_KEY = FsConfParser.CLOUD_BUCKET_TENCENT;
        }

        internal static class CloudRegionTencent
        {
            internal const string OLD_KEY = FsConfParser.CLOUD_REGION_TENCENT;
        }

        /// <summary>
        /// Unlike the keys above, this one is not named after a provider.
        /// </summary>
        internal static class CloudBaseUri
        {
            internal const string OLD_KEY = FsConfParser.CLOUD_BASE_URI;
        }

        /// <summary>
        /// The parser's global blob throttle key is exposed here under the JetCloudThrottle name.
        /// </summary>
        internal static class JetCloudThrottle
        {
            internal const string OLD_KEY = FsConfParser.CLOUD_GLOBAL_BLOB_THROTTLE_KEY;
        }
    }
}
