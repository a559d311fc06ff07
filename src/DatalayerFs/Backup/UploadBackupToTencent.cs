/*
 * Stores backups in a Tencent bucket by joining a base path, fixed at construction from server,
 * org and repository ids, with the relative path each caller passes. Each operation that touches
 * the bucket builds a fresh signing key time and key from the client's secret key and hands them
 * to a Tencent request helper. Each operation also opens a tracing span and tags it with the key
 * and bucket. Directory listing pages through common prefixes and strips the base path, and folder
 * deletion passes the whole prefix to a helper paced by the shared throttle. Nothing on the
 * instance changes after construction.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.ReadOnly;
using Codice.Utils.Buffers;

using DatalayerFs.Cloud.Tencent;

namespace DatalayerFs.Backup
{
    internal class UploadBackupToTencent : DirectoryBackup.IBackupStorage
    {
        /// <summary>
        /// Credentials, region, bucket and base URI all go to the client builder; the bucket name
        /// is also kept here, but only for span tags.
        /// </summary>
        internal UploadBackupToTencent(
            string bucketName,
            string region,
            string secretId,
            string secretKey,
            string serverId,
            uint orgId,
            RepId repId,
            Throttle throttle,
            string cloudBaseUri)
        {
            // The secret key is kept on the client, and each operation signs its requests from it.
            mClient = TencentClient.Build(
                bucketName,
                region,
                secretId,
                secretKey,
                cloudBaseUri);

            mBucketName = bucketName;
            // The throttle is used only when deleting a folder by prefix.
            mThrottle = throttle;
            // Computed once; operations concatenate relative paths onto it with no separator
            // added, so a base of "a/b/" and a relativePath of "x1/f" give the key "a/b/x1/f".
            mRemoteBasePath = GetRemoteBasePath(serverId, orgId, repId);
        }

        /// <summary>
        /// Removes a single object by its full key. It uses the same span operation name as
        /// DeleteDirectoryAsync, so the blobName tag and resource name are what mark this path.
        /// </summary>
        async Task DirectoryBackup.IBackupStorage.DeleteFileAsync(
            string relativePath,
            CancellationToken cancellationToken)
        {
            // The signing key is rebuilt on every call from a fresh key time instead of being
            // cached on the instance.
            string signKeyTime = TencentSignature.BuildSignKeyTime(1800);
            // The key is derived from this exact key time string, so both must travel together to
            // the request helper.
            byte[] signKey = TencentSignature.BuildSignKey(mClient.SecretKey, signKeyTime);

            using (var scope = Datadog.Trace.Tracer.Instance.StartActive(
                "tencent.delete-dir-request",
                serviceName: "backup.http-client"))
            {
                string blobName = mRemoteBasePath + relativePath;

                scope.Span.Type = "http";
                scope.Span.ResourceName = $"DELETE {blobName}";
                scope.Span.SetTag("blobName", blobName);
                scope.Span.SetTag("http.method", "DELETE");

                // The status tag below is reached only if this call does not throw.
                await TencentDeleteObject.DeleteAsync(
                    blobName,
                    signKey,
                    signKeyTime,
                    mClient,
                    cancellationToken);

                scope.Span.SetTag("http.status_code", "200");
            }
        }

        async Task DirectoryBackup.IBackupStorage.UploadFileAsync(
            Stream localFileStream,
            string relativePath,
            IBackupUploadNotifier uploadNotifier,
            CancellationToken cancellationToken)
        {
            string blobName = mRemoteBasePath + relativePath;

            string signKeyTime = TencentSignature.BuildSignKeyTime(1800);
            byte[] signKey = TencentSignature.BuildSignKey(mClient.SecretKey, signKeyTime);

            // The span opens after the key is built, so its duration covers the upload request but
            // not signing.
            using (var scope = Datadog.Trace.Tracer.Instance.StartActive(
                "tencent.upload-request",
                serviceName: "backup.http-client"))
            {
                scope.Span.Type = "http";
                scope.Span.ResourceName = $"PUT {blobName}";
                scope.Span.SetTag("http.method", "PUT");
                scope.Span.SetTag("key", blobName);
                scope.Span.SetTag("bucket", mBucketName);
                scope.Span.SetTag("contentType", CONTENT_TYPE);
                // Length needs a stream that can report its size; one that can't throws
                // NotSupportedException here, before anything is sent.
                scope.Span.SetTag("size", localFileStream.Length.ToString());

                // The stream is passed through as given; this method neither rewinds nor disposes
                // it.
                await TencentPutObject.UploadBackupBlobAsync(
                    blobName,
                    localFileStream,
                    signKey,
                    signKeyTime,
                    mClient);

                // This is a fixed value, not read from a response, and it is set only when the
                // upload helper returns without throwing.
                scope.Span.SetTag("http.status_code", "200");
            }
        }

        async Task DirectoryBackup.IBackupStorage.DeleteDirectoryAsync(
            string relativePath,
            CancellationToken cancellationToken)
        {
            string remoteFolder = mRemoteBasePath + relativePath;

            // One key and key time serve the whole prefix deletion that this call hands to the
            // helper.
            string signKeyTime = TencentSignature.BuildSignKeyTime(1800);
            byte[] signKey = TencentSignature.BuildSignKey(mClient.SecretKey, signKeyTime);

            using (var scope = Datadog.Trace.Tracer.Instance.StartActive(
                "tencent.delete-dir-request",
                serviceName: "backup.http-client"))
            {
                scope.Span.Type = "http";
                scope.Span.ResourceName = $"DELETE {remoteFolder}";
                scope.Span.SetTag("http.method", "DELETE");
                scope.Span.SetTag("key", remoteFolder);
                scope.Span.SetTag("bucket", mBucketName);

                // Listing and deleting by prefix happen inside this call, paced by the shared
                // throttle, with buffers rented from the shared pool.
                await DeleteFromTencent.DeleteAllObjectsByPrefixAsync(
                    remoteFolder,
                    signKey,
                    signKeyTime,
                    mClient,
                    FlexibleBufferPool.Shared,
                    mThrottle,
                    cancellationToken);

                // This is reached only after the prefix deletion helper finishes without throwing.
                scope.Span.SetTag("http.status_code", "200");
            }
        }

        /// <summary>
        /// No key is built here; ListPrefixesAsync signs its own requests.
        /// </summary>
        async Task<List<string>> DirectoryBackup.IBackupStorage.ListDirectoriesAsync(
            CancellationToken cancellationToken)
        {
            using (var scope = Datadog.Trace.Tracer.Instance.StartActive(
                "tencent.list-directories-request",
                serviceName: "backup.http-client"))
            {
                scope.Span.Type = "http";
                scope.Span.ResourceName = $"LIST {mRemoteBasePath}";
                scope.Span.SetTag("http.method", "GET");
                scope.Span.SetTag("key", mRemoteBasePath);
                scope.Span.SetTag("bucket", mBucketName);

                // Every page of prefixes is gathered before filtering, so the full listing is held
                // in memory at once.
                List<string> folders = await ListPrefixesAsync(mRemoteBasePath);

                scope.Span.SetTag("http.status_code", "200");
                // Prefixes outside the base path are dropped. The rest lose the base path and
                // slashes, e.g. base "a/b/" and "a/b/x1/" give "x1".
                return folders
                    .Where(s => s.StartsWith(mRemoteBasePath))
                    .Select(s => s
                        .Substring(mRemoteBasePath.Length)
                        .Replace("/", string.Empty))
                    .ToList();
            }
        }

        async Task<bool> DirectoryBackup.IBackupStorage.FileExists(
            string relativePath,
            CancellationToken cancellationToken)
        {
            string signKeyTime = TencentSignature.BuildSignKeyTime(1800);
            byte[] signKey = TencentSignature.BuildSignKey(mClient.SecretKey, signKeyTime);

            string remotePath = mRemoteBasePath + relativePath;

            using (var scope = Datadog.Trace.Tracer.Instance.StartActive(
                "tencent.file-exist-request",
                serviceName: "backup.http-client"))
            {
                scope.Span.Type = "http";
                scope.Span.ResourceName = $"EXIST {remotePath}";
                scope.Span.SetTag("http.method", "GET");
                scope.Span.SetTag("key", remotePath);
                scope.Span.SetTag("bucket", mBucketName);
                // This tag is set before the existence check runs, so the span records 200 whether
                // the object exists, is missing, or the check throws.
                scope.Span.SetTag("http.status_code", "200");

                // The helper's answer for remotePath is returned as is; no keys under it are
                // listed.
                return await TencentHeadObject.ExistsBlobAsync(
                    remotePath,
                    signKey,
                    signKeyTime,
                    mClient);
            }
        }

        /// <summary>
        /// Each call signs with its own key time, separate from the caller's.
        /// </summary>
        async Task<List<string>> ListPrefixesAsync(string prefix)
        {
            // These are separate from any key built by the caller and are reused for every page in
            // the loop.
            string signKeyTime = TencentSignature.BuildSignKeyTime(1800);
            byte[] signKey = TencentSignature.BuildSignKey(
                mClient.SecretKey,
                signKeyTime);

            var result = new List<string>();

            // A null marker asks for the first page; the loop stops once a response has no
            // NextMarker.
            string marker = null;
            do
            {
                TencentListDirectories.Result response =
                    await TencentListDirectories.ListAsync(
                        prefix,
                        marker,
                        signKey,
                        signKeyTime,
                        mClient);

                // Prefixes from each page are appended in the order received, and nothing is
                // deduplicated across pages.
                result.AddRange(response.CommonPrefixes);
                marker = response.NextMarker;
            } while (marker != null);

            return result;
        }

        /// <summary>
        /// The special repositories id maps to the org-level folder; any other id maps to that
        /// repository's folder.
        /// </summary>
        static string GetRemoteBasePath(string serverId, uint orgId, RepId repId)
        {
            if (!BackupTargetIds.IsRepositoriesId(repId))
                return TencentBlobKey.GetRepBackupsFolderPrefix(serverId, orgId, repId);

            return TencentBlobKey.GetRepositoriesBackupsFolderPrefix(serverId, orgId);
        }

        /// <summary>
        /// This value appears only in the upload span's contentType tag; it is not passed to the
        /// upload helper here.
        /// </summary>
        const string CONTENT_TYPE = "application/octet-stream";
        readonly TencentClient mClient;
        readonly Throttle mThrottle;
        readonly string mBucketName;
        readonly string mRemoteBasePath;
    }
}
