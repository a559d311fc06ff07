/*
 * Stores backup files as blobs in an organization's Azure container, under one base prefix picked
 * for the repository or for the all-repositories target. The constructor builds the service and
 * container clients and computes that prefix once, and every operation forms its blob name by
 * appending the relative path to it. Each storage operation runs inside an active Datadog span
 * tagged with the blob name and HTTP verb, and it sets the status tag only after the storage call
 * returns. Deleting a directory is a two-step sequence: a flat listing of every blob under the
 * folder, followed by batched deletion by URI.
 */
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Codice.CM.Common;
using Codice.CM.Server.ReadOnly;
using Datadog.Trace;
using DatalayerFs.Cloud.Azure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DatalayerFs.Backup
{
    /// <summary>
    /// Upload backup to Azure storage
    /// </summary>
    internal class UploadBackupToAzure : DirectoryBackup.IBackupStorage
    {
        internal UploadBackupToAzure(
            string storageConnectionString,
            string serverId,
            uint orgId,
            RepId repId)
        {
            // The service client is kept alongside the container client because batch deletion in
            // DeleteDirectoryAsync is created from the service client, not the container.
            mBlobServiceClient = BuildAzureClient.Build(storageConnectionString);

            mBlobContainerClient = AzureOrganizationContainerClient.Get(
                serverId,
                orgId,
                mBlobServiceClient);

            // Blob names are plain concatenations, so no separator is inserted between this prefix
            // and any relative path passed later.
            mRemoteBasePath = GetRemoteBasePath(repId);
        }

        async Task DirectoryBackup.IBackupStorage.UploadFileAsync(
            Stream file,
            string relativePath,
            IBackupUploadNotifier uploadNotifier,
            CancellationToken cancellationToken)
        {
            // With a base prefix "p/" and relativePath "a/b.dat", the blob name is "p/a/b.dat".
            string blobName = $"{mRemoteBasePath}{relativePath}";
            BlockBlobClient blobClient = mBlobContainerClient.GetBlockBlobClient(blobName);

            using Scope scope = Tracer.Instance.StartActive("azure.upload-request",
                serviceName: ServiceName,
                startTime: DateTime.UtcNow,
                finishOnClose: true);
            scope.Span.Type = SpanTypes.Http;
            scope.Span.ResourceName = $"PUT {blobName}";
            scope.Span.SetTag(BlobNameTag, blobName);
            // Reading Length needs a stream that supports it; a non-seekable stream throws
            // NotSupportedException here, before any upload starts.
            scope.Span.SetTag("size", file.Length.ToString());
            scope.Span.SetTag(Tags.HttpMethod, "PUT");
            // Progress values from the SDK go through UploadProgressHandler to the notifier. If
            // the upload throws, the status tag is never set, but the using scope still closes the
            // span.
            var response = await blobClient.UploadAsync(
                file,
                httpHeaders: null,
                metadata: null,
                conditions: null,
                accessTier: null,
                new UploadProgressHandler(uploadNotifier),
                cancellationToken);

            scope.Span.SetTag(Tags.HttpStatusCode, response.GetRawResponse().Status.ToString());
        }

        async Task DirectoryBackup.IBackupStorage.DeleteFileAsync(
            string relativePath,
            CancellationToken cancellationToken)
        {
            string blobName = $"{mRemoteBasePath}{relativePath}";

            using Scope scope = Tracer.Instance.StartActive("azure.delete-file-request",
                serviceName: ServiceName,
                startTime: DateTime.UtcNow,
                finishOnClose: true);
            scope.Span.Type = SpanTypes.Http;
            scope.Span.ResourceName = $"DELETE {blobName}";
            scope.Span.SetTag(BlobNameTag, blobName);
            scope.Span.SetTag(Tags.HttpMethod, "DELETE");
            BlockBlobClient blobClient =
                mBlobContainerClient.GetBlockBlobClient(blobName);
            // DeleteAsync throws RequestFailedException when the blob does not exist, so deleting
            // a missing file fails instead of succeeding silently.
            Response response = await blobClient.DeleteAsync(
                cancellationToken: cancellationToken);
            scope.Span.SetTag(Tags.HttpStatusCode, response.Status.ToString());
        }

        async Task DirectoryBackup.IBackupStorage.DeleteDirectoryAsync(
            string relativePath,
            CancellationToken cancellationToken)
        {
            string blobName = $"{mRemoteBasePath}{relativePath}";

            using Scope scope = Tracer.Instance.StartActive("azure.delete-dir-request",
                serviceName: ServiceName,
                startTime: DateTime.UtcNow,
                finishOnClose: true);
            scope.Span.Type = SpanTypes.Http;
            scope.Span.ResourceName = $"DELETE dir {blobName}";
            scope.Span.SetTag(BlobNameTag, blobName);
            scope.Span.SetTag(Tags.HttpMethod, "DELETE");
            // The trailing slash keeps a folder "dir" from also matching blobs under "dir2/". The
            // flat listing returns blobs at every depth, so nested subfolders are removed too.
            List<Uri> blobUris = await GetAllBlobUrisAsync(
                mBlobContainerClient, $"{blobName}/", cancellationToken);

            var blobBatchClient = mBlobServiceClient.GetBlobBatchClient();
            // Each batch holds at most MaxBatchSize URIs. For example, 600 URIs give ranges
            // starting at 0, 256 and 512, with counts 256, 256 and 88. An empty list makes no
            // calls and still tags success.
            for (int i = 0; i < blobUris.Count; i += MaxBatchSize)
            {
                await blobBatchClient.DeleteBlobsAsync(
                    blobUris.GetRange(i, Math.Min(MaxBatchSize, blobUris.Count - i)),
                    DeleteSnapshotsOption.IncludeSnapshots,
                    cancellationToken);
            }

            // Reached only when every batch call returns without throwing, so this is a fixed
            // success marker and not a status read from a response.
            scope.Span.SetTag(Tags.HttpStatusCode, "200");
        }

        async Task<List<string>> DirectoryBackup.IBackupStorage.ListDirectoriesAsync(
            CancellationToken cancellationToken)
        {
            using Scope scope = Tracer.Instance.StartActive("azure.list-directories-request",
                serviceName: ServiceName,
                startTime: DateTime.UtcNow,
                finishOnClose: true);
            scope.Span.Type = SpanTypes.Http;
            scope.Span.ResourceName = $"LIST {mRemoteBasePath}";
            scope.Span.SetTag(BlobNameTag, mRemoteBasePath);
            scope.Span.SetTag(Tags.HttpMethod, "GET");

            List<string> result = new();

            // With a delimiter, the listing groups blobs into virtual folders one level below the
            // base prefix. Those folder entries carry Prefix, while plain blobs at that level have
            // a null Prefix and are skipped below.
            var blobResults = mBlobContainerClient.GetBlobsByHierarchyAsync(
                traits: BlobTraits.None,
                states: BlobStates.None,
                delimiter: Delimiter,
                prefix: mRemoteBasePath,
                cancellationToken: cancellationToken).AsPages();

            await foreach (var blobPage in blobResults)
            {
                foreach (var blobItem in blobPage.Values)
                {
                    string prefix = blobItem.Prefix;

                    if (prefix == null || !prefix.StartsWith(mRemoteBasePath))
                        continue;

                    // With base "p/" and prefix "p/42/", this yields "42". Replace strips every
                    // "/" in the remainder, not only the trailing one.
                    result.Add(
                        prefix[mRemoteBasePath.Length..].Replace(Delimiter, string.Empty));
                }
            }

            scope.Span.SetTag(Tags.HttpStatusCode, "200");
            return result;
        }

        async Task<bool> DirectoryBackup.IBackupStorage.FileExists(
            string relativePath,
            CancellationToken cancellationToken)
        {
            string blobName = $"{mRemoteBasePath}{relativePath}";

            using Scope scope = Tracer.Instance.StartActive("azure.file-exists-request",
                serviceName: ServiceName,
                startTime: DateTime.UtcNow,
                finishOnClose: true);
            scope.Span.Type = SpanTypes.Http;
            scope.Span.ResourceName = $"EXISTS {blobName}";
            scope.Span.SetTag(BlobNameTag, blobName);
            scope.Span.SetTag(Tags.HttpMethod, "GET");
            BlockBlobClient blobClient =
                mBlobContainerClient.GetBlockBlobClient(blobName);
            // ExistsAsync reports a missing blob as false rather than throwing, so the fixed 200
            // tag covers both answers.
            bool existResult = await blobClient.ExistsAsync(
                cancellationToken: cancellationToken);

            scope.Span.SetTag(Tags.HttpStatusCode, "200");
            return existResult;
        }

        /// <summary>
        /// Collects full blob URIs, which the batch delete API takes, following every page of a
        /// flat listing under the prefix.
        /// </summary>
        static async Task<List<Uri>> GetAllBlobUrisAsync(
            BlobContainerClient blobContainerClient,
            string prefix,
            CancellationToken cancellationToken)
        {
            List<Uri> result = new();

            var blobResults = blobContainerClient.GetBlobsAsync(
                traits: BlobTraits.None,
                states: BlobStates.None,
                prefix: prefix,
                cancellationToken: cancellationToken).AsPages();

            await foreach (var blobPage in blobResults)
            {
                foreach (BlobItem blob in blobPage.Values)
                {
                    BlobClient blobClient = blobContainerClient.GetBlobClient(blob.Name);

                    result.Add(blobClient.Uri);
                }
            }

            return result;
        }

        /// <summary>
        /// Targets identified as the all-repositories backup share one prefix. Any other RepId gets
        /// a prefix derived from that id.
        /// </summary>
        static string GetRemoteBasePath(RepId repId)
        {
            return BackupTargetIds.IsRepositoriesId(repId)
                ? AzureBlobKey.GetRepositoriesBackupPrefix()
                : AzureBlobKey.GetRepositoryBackupPrefix(repId);
        }

        /// <summary>
        /// Adapts the SDK's IProgress&lt;long&gt; callback to the backup notifier, passing each
        /// reported value through unchanged.
        /// </summary>
        class UploadProgressHandler : IProgress<long>
        {
            internal UploadProgressHandler(IBackupUploadNotifier uploadNotifier)
            {
                mUploadNotifier = uploadNotifier;
            }

            void IProgress<long>.Report(long value)
            {
                mUploadNotifier.BytesUploaded(value);
            }

            IBackupUploadNotifier mUploadNotifier;
        }

        /// <summary>
        /// Shared by all calls and never reassigned after construction.
        /// </summary>
        readonly BlobServiceClient mBlobServiceClient;
        readonly BlobContainerClient mBlobContainerClient;
        readonly string mRemoteBasePath;

        const string Delimiter = "/";
        /// <summary>
        /// Matches the Azure Blob batch limit of 256 subrequests per batch call.
        /// </summary>
        const int MaxBatchSize = 256;
        /// <summary>
        /// All spans from this class report under this one service name, so upload, delete, list
        /// and exists requests appear together.
        /// </summary>
        const string ServiceName = "backup.http-client";
        const string BlobNameTag = "blobName";
    }
}
