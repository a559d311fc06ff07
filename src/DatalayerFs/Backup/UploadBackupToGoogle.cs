/*
 * Stores directory backups as objects in a Google Cloud Storage bucket. Every operation takes a
 * path relative to one remote base prefix, fixed at construction from the server, organization and
 * repository ids, and appends that path to the prefix before calling the storage client. Uploads
 * send the caller's stream with a fixed binary content type and pass progress to a notifier, while
 * deletes, existence checks and listings work through paged object listings. Each remote call runs
 * inside a Datadog span tagged as an HTTP request; the 200 status tag is set after the awaited
 * call returns, except in the existence check, which sets it before the call.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Upload;
using Google.Cloud.Storage.V1;
using DatalayerFs.Cloud.Google;
using Codice.CM.Common;
using Codice.CM.Server.ReadOnly;
using Datadog.Trace;
using System.IO;
using System.Runtime.CompilerServices;
using ObjectsResource = Google.Apis.Storage.v1.Data.Objects;

namespace DatalayerFs.Backup
{
    /// <summary>
    /// Client, bucket and base prefix are readonly, so one instance always addresses the same
    /// remote folder.
    /// </summary>
    internal class UploadBackupToGoogle : DirectoryBackup.IBackupStorage
    {
        const string CONTENT_TYPE = "application/octet-stream";

        /// <summary>
        /// The key file is read here, so a missing or unreadable file fails construction rather
        /// than the first call.
        /// </summary>
        internal UploadBackupToGoogle(
            string googleCloudPrivateKeyFile,
            string googleCloudBucket,
            string serverId,
            uint orgId,
            RepId repId,
            string cloudBaseUri)
        {
            mClient = GoogleConstants.BuildStorageClient(
                    GoogleCredential.FromFile(googleCloudPrivateKeyFile), cloudBaseUri);
            mBucketName = googleCloudBucket;
            mRemoteBasePath = GetRemoteBasePath(serverId, orgId, repId);
        }

        /// <summary>
        /// Deletes the single object whose name is the base prefix plus relativePath. No separator
        /// is inserted, so relativePath must fit directly onto the prefix.
        /// </summary>
        async Task DirectoryBackup.IBackupStorage.DeleteFileAsync(
            string relativePath, CancellationToken cancellationToken)
        {
            using (Scope scope = Datadog.Trace.Tracer.Instance.StartActive("google.delete-dir-request", serviceName: "backup.http-client"))
            {
                string remoteBasePath = mRemoteBasePath + relativePath;

                scope.Span.Type = SpanTypes.Http;
                scope.Span.ResourceName = $"DELETE {remoteBasePath}";
                scope.Span.SetTag("blobName", remoteBasePath);
                scope.Span.SetTag("http.method", "DELETE");

                // If this call throws, the exception leaves the using block, the span is disposed
                // without the 200 tag, and the caller sees the error.
                await mClient.DeleteObjectAsync(
                    mBucketName, remoteBasePath, null, cancellationToken);

                scope.Span.SetTag("http.status_code", "200");
            }
        }

        async Task DirectoryBackup.IBackupStorage.UploadFileAsync(
            Stream file,
            string relativePath,
            IBackupUploadNotifier uploadNotifier,
            CancellationToken cancellationToken)
        {
            string remoteBasePath = mRemoteBasePath + relativePath;
            await UploadToGoogleAsync(
                mClient,
                file,
                mBucketName,
                remoteBasePath,
                uploadNotifier,
                cancellationToken);
        }

        /// <summary>
        /// Google storage has no real directories, so a directory here means every object whose
        /// name starts with the combined prefix. The match is a plain string prefix: without a
        /// trailing "/", "x" also matches objects under "xy/".
        /// </summary>
        async Task DirectoryBackup.IBackupStorage.DeleteDirectoryAsync(
            string relativePath, CancellationToken cancellationToken)
        {
            string remoteBasePath = mRemoteBasePath + relativePath;
            using (Scope scope = Datadog.Trace.Tracer.Instance.StartActive("google.delete-dir-request", serviceName: "backup.http-client"))
            {
                scope.Span.Type = SpanTypes.Http;
                scope.Span.ResourceName = $"DELETE {remoteBasePath}";
                scope.Span.SetTag("http.method", "DELETE");
                scope.Span.SetTag("key", remoteBasePath);
                scope.Span.SetTag("bucket", mBucketName);
                // Objects are deleted one at a time while the listing pages in. An empty match
                // deletes nothing and the span is still tagged 200.
                await foreach (var objectName in ListObjectsAsync(remoteBasePath, cancellationToken))
                {
                    await mClient.DeleteObjectAsync(mBucketName, objectName, null, cancellationToken);
                }
                scope.Span.SetTag("http.status_code", "200");
            }
        }

        /// <summary>
        /// Returns the names of the folders one level below the base prefix.
        /// </summary>
        async Task<List<string>> DirectoryBackup.IBackupStorage.ListDirectoriesAsync(
            CancellationToken cancellationToken)
        {
            using (Scope scope = Datadog.Trace.Tracer.Instance.StartActive("google.list-directories-request", serviceName: "backup.http-client"))
            {
                scope.Span.Type = SpanTypes.Http;
                scope.Span.ResourceName = $"LIST {mRemoteBasePath}";
                scope.Span.SetTag("http.method", "GET");
                scope.Span.SetTag("key", mRemoteBasePath);
                scope.Span.SetTag("bucket", mBucketName);
                List<string> prefixes = await ListPrefixesAsync(
                    mRemoteBasePath, cancellationToken);
                scope.Span.SetTag("http.status_code", "200");

                // Example: with base "b/", the returned prefix "b/42/" gives "42/" after
                // Substring, and then "42" once every "/" is removed. The Where guards Substring
                // against any prefix that does not begin with the base.
                return prefixes
                    .Where(s => s.StartsWith(mRemoteBasePath))
                    .Select(s => s.Substring(mRemoteBasePath.Length).Replace("/", string.Empty))
                    .ToList();
            }
        }

        /// <summary>
        /// Returns true when at least one object name starts with the combined path, so this is a
        /// prefix test rather than an exact-name test.
        /// </summary>
        async Task<bool> DirectoryBackup.IBackupStorage.FileExists(
            string relativePath, CancellationToken cancellationToken)
        {
            string remoteBasePath = mRemoteBasePath + relativePath;
            using (Scope scope = Tracer.Instance.StartActive("google.file-exist-request", serviceName: "backup.http-client"))
            {
                scope.Span.Type = SpanTypes.Http;
                scope.Span.ResourceName = $"EXIST {remoteBasePath}";
                scope.Span.SetTag("http.method", "GET");
                scope.Span.SetTag("key", remoteBasePath);
                scope.Span.SetTag("bucket", mBucketName);
                scope.Span.SetTag("http.status_code", "200");

                // Only the first item is requested through MoveNextAsync, so at most one page is
                // fetched. await using disposes the enumerator and stops further paging.
                await using var result = mClient.ListObjectsAsync(
                    mBucketName, remoteBasePath, new ListObjectsOptions()
                    {
                        Fields = "items(name)"
                    })
                    .GetAsyncEnumerator(cancellationToken);

                return await result.MoveNextAsync();
            }
        }


        /// <summary>
        /// Static so it uses only its parameters. The stream's Length is read for the size tag, so
        /// a stream that cannot report its length throws before the upload starts.
        /// </summary>
        static async Task UploadToGoogleAsync(
            StorageClient storageClient,
            Stream localFile,
            string bucketName,
            string remotePath,
            IBackupUploadNotifier uploadNotifier,
            CancellationToken cancellationToken)
        {
            // BytesSent is the running total for this upload, not a delta. Progress<T> raises
            // callbacks through the captured context or the thread pool, so a notification can
            // still arrive after the upload has been awaited.
            Progress<IUploadProgress> progressReporter = new Progress<IUploadProgress>(
                progress =>
                {
                    uploadNotifier.BytesUploaded(progress.BytesSent);
                });
            using (Scope scope = Tracer.Instance.StartActive("google.upload-request", serviceName: "backup.http-client"))
            {
                scope.Span.Type = SpanTypes.Http;
                scope.Span.ResourceName = $"PUT {remotePath}";
                scope.Span.SetTag("http.method", "PUT");
                scope.Span.SetTag("key", remotePath);
                scope.Span.SetTag("bucket", bucketName);
                scope.Span.SetTag("contentType", CONTENT_TYPE);
                scope.Span.SetTag("size", localFile.Length.ToString());
                // Passing null options uploads with the client's defaults.
                await storageClient.UploadObjectAsync(
                    bucketName,
                    remotePath,
                    CONTENT_TYPE,
                    localFile,
                    null,
                    cancellationToken,
                    progressReporter);

                scope.Span.SetTag("http.status_code", "200");
            }
        }

        /// <summary>
        /// Lazily yields the name of each object under the prefix across all result pages, so
        /// callers can start acting before the listing ends.
        /// </summary>
        async IAsyncEnumerable<string> ListObjectsAsync(
            string prefix, [EnumeratorCancellation] CancellationToken cancelToken)
        {
            // nextPageToken must stay in the field mask: without it, pages come back with no
            // continuation token and the listing stops after the first page.
            var responses = mClient.ListObjectsAsync(
                mBucketName,
                prefix,
                new ListObjectsOptions()
                {
                    Fields = "items(name),nextPageToken",
                }).AsRawResponses();

            await foreach (ObjectsResource response in responses.WithCancellation(cancelToken))
            {
                // A page with no matching objects has a null Items collection rather than an empty
                // one.
                if (response.Items == null)
                    continue;

                foreach (Google.Apis.Storage.v1.Data.Object objectItem in response.Items)
                {
                    yield return objectItem.Name;
                }
            }
        }

        /// <summary>
        /// With "/" as delimiter, the service folds each name into its prefix up to the next "/"
        /// after the given prefix, so only the first level below it is returned, each entry ending
        /// in "/".
        /// </summary>
        async Task<List<string>> ListPrefixesAsync(
            string prefix, CancellationToken cancelToken)
        {
            List<string> result = new List<string>();

            await foreach (ObjectsResource response in mClient.ListObjectsAsync(
                mBucketName,
                prefix,
                new ListObjectsOptions()
                {
                    Delimiter = "/",
                    Fields = "prefixes,nextPageToken",
                }).AsRawResponses().WithCancellation(cancelToken))
            {
                if (response.Prefixes != null)
                {
                    result.AddRange(response.Prefixes);
                }
            }
            return result;
        }

        /// <summary>
        /// A repositories-wide target id selects a folder shared by the organization's
        /// repositories; any other id selects that repository's own folder.
        /// </summary>
        static string GetRemoteBasePath(string serverId, uint orgId, RepId repId)
        {
            return BackupTargetIds.IsRepositoriesId(repId)
                ? GoogleBlobKey.GetRepositoriesBackupsFolderPrefix(serverId, orgId)
                : GoogleBlobKey.GetRepBackupsFolderPrefix(serverId, orgId, repId);
        }

        readonly StorageClient mClient;
        readonly string mBucketName;
        readonly string mRemoteBasePath;
    }
}
