/*
 * Init-only result of an upload: bucket, server id and blob key, plus its cloud provider and
 * base64 credentials.
 */
namespace DatalayerFs.OrganizationMoving;

public sealed class UploadResult
{
    public string BucketName { get; init; }
    public string ServerId { get; init; }
    public string BlobKey { get; init; }
    public StorageProvider Provider { get; init; }
    public string Base64Credentials { get; init; }

    public enum StorageProvider
    {
        Google,
        Azure,
        Amazon,
        Tencent,
    }
}
