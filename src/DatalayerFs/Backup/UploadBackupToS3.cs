/*
 * Implements DirectoryBackup.IBackupStorage on Amazon S3. Every operation takes a path relative to
 * one remote prefix, which is fixed at construction from the server, organization and repository.
 * Each operation wraps its S3 calls in a Datadog span tagged like an HTTP request. Uploads go
 * through a TransferUtility that shares the same client and report progress to the caller's
 * notifier. Deleting a directory lists every key under the prefix page by page and removes the
 * keys in batched requests that run concurrently, while listing directories returns the names of
 * the immediate subfolders under the prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Codice.CM.Common;
using Codice.CM.Server.ReadOnly;
using DatalayerFs.Cloud.S3;

namespace DatalayerFs.Backup
{
    internal class UploadBackupToS3 : DirectoryBackup.IBackupStorage
    {
        /// <summary>
        /// Credentials and region go to BuildS3Client, and the resulting client is reused by the
        /// transfer utility and by all list and delete calls. The remote prefix is computed once
        /// here, so an instance serves a single organization and repository target.
        /// </summary>
        internal UploadBackupToS3(
            string awsAccessKeyId,
            string awsSecretAccessKey,
            string region,
            string bucketName,
            string serverId,
            uint orgId,
            RepId repId)
        {
            mS3Client = BuildS3Client.BuildClient(awsAccessKeyId, awsSecretAccessKey, region);
            mTransfer = new TransferUtility(mS3Client);

            mBucketName = bucketName;
            mRemoteBasePath = GetRemoteBasePath(serverId, orgId, repId);
        }

        async Task DirectoryBackup.IBackupStorage.UploadFileAsync(
            Stream file,
            string relativePath,
            IBackupUploadNotifier uploadNotifier,
            CancellationToken cancellationToken)
        {
            // Plain concatenation with no separator added, so relativePath must match how the
            // prefix ends.
            string remotePath = mRemoteBasePath + relativePath;

            await UploadToS3Async(
                mTransfer,
                file,
                mBucketName,
                remotePath,
                uploadNotifier,
                cancellationToken);
        }

        async Task DirectoryBackup.IBackupStorage.DeleteFileAsync(
            string relativePath,
            CancellationToken cancellationToken)
        {
            using (var scope = Datadog.Trace.Tracer.Instance.StartActive(
                "s3.delete-file-request",
                serviceName: "backup.http-client"))
            {
                string remotePath = mRemoteBasePath + relativePath;

                scope.Span.Type = "http";
                scope.Span.ResourceName = $"DELETE {remotePath}";
                scope.Span.SetTag("http.method", "DELETE");
                scope.Span.SetTag("key", remotePath);
                scope.Span.SetTag("bucket", mBucketName);

                var response = await mS3Client.DeleteObjectAsync(
                    mBucketName,
                    remotePath,
                    cancellationToken);

                // Tags the status code returned by S3; if the call throws, the span ends up
                // without it, though the using block still closes the span.
                scope.Span.SetTag("http.status_code", response.HttpStatusCode.ToString());
            }
        }

        async Task DirectoryBackup.IBackupStorage.DeleteDirectoryAsync(
            string relativePath,
            CancellationToken cancellationToken)
        {
            using (var scope = Datadog.Trace.Tracer.Instance.StartActive(
                "s3.delete-dir-request",
                serviceName: "backup.http-client"))
            {
                string remoteFolder = mRemoteBasePath + relativePath;

                scope.Span.Type = "http";
                scope.Span.ResourceName = $"DELETE {remoteFolder}";
                scope.Span.SetTag("http.method", "DELETE");
                scope.Span.SetTag("key", remoteFolder);
                scope.Span.SetTag("bucket", mBucketName);

                // The full remote folder is listed rather than the relative path, so every key
                // whose name starts with it is collected before anything is deleted.
                List<string> keysToDelete = await GetKeys(remoteFolder, cancellationToken);

                // InChunks splits the keys using S3_DELETE_REQUEST_LIMIT, and each group becomes
                // one DeleteObjects request. Task.WhenAll awaits all the requests together, so the
                // method finishes only after every batch, and a faulted batch faults the whole
                // call.
                await Task.WhenAll(keysToDelete
                    .InChunks(S3_DELETE_REQUEST_LIMIT)
                    .Select(keysToDelete => DeleteObjects(keysToDelete, mBucketName, mS3Client)));

                scope.Span.SetTag("http.status_code", "200");
            }
        }

        async Task<List<string>> DirectoryBackup.IBackupStorage.ListDirectoriesAsync(
            CancellationToken cancellationToken)
        {
            using (var scope = Datadog.Trace.Tracer.Instance.StartActive(
                "s3.list-directories-request",
                serviceName: "backup.http-client"))
            {
                var result = new List<string>();

                scope.Span.Type = "http";
                scope.Span.ResourceName = $"LIST {mRemoteBasePath}";
                scope.Span.SetTag("http.method", "GET");
                scope.Span.SetTag("key", mRemoteBasePath);
                scope.Span.SetTag("bucket", mBucketName);

                // The "/" delimiter makes S3 return the next path level under the prefix as
                // CommonPrefixes instead of individual objects.
                var request = new ListObjectsRequest()
                {
                    BucketName = mBucketName,
                    Prefix = mRemoteBasePath,
                    Delimiter = "/"
                };

                ListObjectsResponse response = await mS3Client.ListObjectsAsync(request,
                    cancellationToken);

                // Each prefix loses the base path and all its slashes, so base + "abc/" becomes
                // "abc"; prefixes that do not start with the base are skipped.
                foreach (string folder in response.CommonPrefixes)
                {
                    if (folder.StartsWith(mRemoteBasePath))
                        result.Add(folder
                            .Substring(mRemoteBasePath.Length)
                            .Replace("/", string.Empty));
                }

                scope.Span.SetTag("http.status_code", response.HttpStatusCode.ToString());
                return result;
            }
        }

        async Task<bool> DirectoryBackup.IBackupStorage.FileExists(
            string relativePath,
            CancellationToken cancellationToken)
        {
            using (var scope = Datadog.Trace.Tracer.Instance.StartActive(
                "s3.file-exist-request",
                serviceName: "backup.http-client"))
            {
                string remotePath = mRemoteBasePath + relativePath;

                scope.Span.Type = "http";
                scope.Span.ResourceName = $"EXIST {remotePath}";
                scope.Span.SetTag("http.method", "GET");
                scope.Span.SetTag("key", remotePath);
                scope.Span.SetTag("bucket", mBucketName);

                // No delimiter is set here, so any object whose key starts with remotePath counts,
                // and a single one in the returned page is enough for true.
                ListObjectsResponse response = await mS3Client.ListObjectsAsync(
                    new ListObjectsRequest
                    {
                        BucketName = mBucketName,
                        Prefix = remotePath,
                    },
                    cancellationToken);

                return response.S3Objects.Count > 0;
            }
        }

        static async Task UploadToS3Async(
            TransferUtility transfer,
            Stream localFile,
            string bucketName,
            string remotePath,
            IBackupUploadNotifier uploadNotifier,
            CancellationToken cancellationToken)
        {
            using (var scope = Datadog.Trace.Tracer.Instance.StartActive(
                "s3.upload-request",
                serviceName: "backup.http-client"))
            {
                // With AutoCloseStream set to false, the stream stays open after the upload, so
                // the caller that passed it still owns and disposes it.
                var request = new TransferUtilityUploadRequest
                {
                    BucketName = bucketName,
                    AutoCloseStream = false,
                    InputStream = localFile,
                    Key = remotePath,
                };

                scope.Span.Type = "http";
                scope.Span.ResourceName = $"PUT {remotePath}";
                scope.Span.SetTag("http.method", "PUT");
                scope.Span.SetTag("key", remotePath);
                scope.Span.SetTag("bucket", bucketName);
                scope.Span.SetTag("contentType", request.ContentType);
                // Reading Length needs a stream that can report its size; a stream that cannot
                // throws here, before the upload starts.
                scope.Span.SetTag("size", localFile.Length.ToString());

                // Each progress event from the transfer utility forwards its TransferredBytes
                // value to the caller's notifier.
                EventHandler<UploadProgressArgs> eventHandler =
                new EventHandler<UploadProgressArgs>((sender, e) =>
                    {
                        uploadNotifier.BytesUploaded(e.TransferredBytes);
                    });

                request.UploadProgressEvent += eventHandler;

                try
                {
                    await transfer.UploadAsync(request, cancellationToken);

                    // The 200 tag is set only when UploadAsync completes; a failure or
                    // cancellation propagates and leaves the span without a status code.
                    scope.Span.SetTag("http.status_code", "200");
                }
                finally
                {
                    // Unsubscribing in finally drops the handler on both success and failure, so
                    // the request stops referring to the notifier.
                    request.UploadProgressEvent -= eventHandler;
                }
            }
        }

        /// <summary>
        /// Pages through the listing by copying NextMarker into Marker until S3 reports that the
        /// response is not truncated, gathering every key. Its relativePath parameter receives the
        /// full remote folder from DeleteDirectoryAsync.
        /// </summary>
        async Task<List<string>> GetKeys(
            string relativePath,
            CancellationToken cancellationToken)
        {
            var result = new List<string>();

            var request = new ListObjectsRequest
            {
                BucketName = mBucketName,
                Prefix = relativePath,
            };

            ListObjectsResponse response;

            do
            {
                response = await mS3Client.ListObjectsAsync(request, cancellationToken);

                result.AddRange(
                    response.S3Objects.Select(o => o.Key).ToList()
                );

                request.Marker = response.NextMarker;
            } while (response.IsTruncated == true);

            return result;
        }

        /// <summary>
        /// Builds one multi-object delete for the given keys; the caller keeps each batch within
        /// S3_DELETE_REQUEST_LIMIT.
        /// </summary>
        static async Task<DeleteObjectsResponse> DeleteObjects(
            IEnumerable<string> keysToDelete,
            string bucketName,
            AmazonS3Client s3Client)
        {
            var deleteObjectsRequest = new DeleteObjectsRequest
            {
                BucketName = bucketName
            };

            foreach (string key in keysToDelete)
            {
                deleteObjectsRequest.AddKey(key);
            }

            return await s3Client.DeleteObjectsAsync(deleteObjectsRequest);
        }

        /// <summary>
        /// The special repositories id selects the organization-wide repositories prefix, and any
        /// other id selects that repository's own backup prefix.
        /// </summary>
        static string GetRemoteBasePath(string serverId, uint orgId, RepId repId)
        {
            if (!BackupTargetIds.IsRepositoriesId(repId))
                return S3BlobKey.GetRepBackupFolderPrefix(serverId, orgId, repId);

            return S3BlobKey.GetRepositoriesBackupFolderPrefix(serverId, orgId);
        }

        /// <summary>
        /// Matches the S3 limit of 1,000 keys per multi-object delete request.
        /// </summary>
        const int S3_DELETE_REQUEST_LIMIT = 1000;

        readonly AmazonS3Client mS3Client;
        readonly TransferUtility mTransfer;
        readonly string mBucketName;
        readonly string mRemoteBasePath;
    }
}
