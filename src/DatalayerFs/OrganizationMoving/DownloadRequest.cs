/*
 * Describes where a metadata bundle to download is stored and how to reach it.
 */
namespace DatalayerFs.OrganizationMoving
{
    public sealed class DownloadRequest {
        /// <summary>
        /// BuildDownloadMetadataBundle supports only Google and Azure, and throws for Amazon and
        /// Tencent.
        /// </summary>
        public enum StorageProvider
        {
            Google,
            Azure,
            Amazon,
            Tencent
        }

        public string BucketName { get; init; }
        public string ServerId { get; init; }
        public string BlobKey { get; init; }
        public StorageProvider Provider { get; init; }
        public string Base64Credentials { get; init; }
    }
}
