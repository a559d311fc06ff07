/*
 * Reports the stored size of file-data segments kept as blobs in an organization's Azure
 * container. Both interface methods start one blob-properties request per segment through
 * GetBlobsSize, which blocks until every request finishes. They then read the task results in
 * input order and either sum them or return them as a list. Each request waits on the shared
 * Throttle before calling Azure and releases it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Azure;
using Azure.Core;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

namespace DatalayerFs.Cloud.Azure
{
    internal class GetSizeOnAzure : IGetSizeOnCloud
    {
        internal GetSizeOnAzure(
            string serverId,
            Throttle throttle,
            BlobServiceClient client)
        {
            mServerId = serverId;
            mThrottle = throttle;
            mClient = client;
        }

        long IGetSizeOnCloud.GetTotalSizeForSegments(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> fileDatas)
        {
            // Runs without cancellation; Task.WaitAll inside GetBlobsSize has already completed
            // the tasks, so reading Result does not block here.
            var tasks = GetBlobsSize(orgId, repId, fileDatas, mServerId, mClient, mThrottle, CancellationToken.None);
            return tasks.Sum(t => t.Result);
        }

        List<long> IGetSizeOnCloud.GetSizeForSegments(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> segments,
            CancellationToken cancellationToken)
        {
            var tasks = GetBlobsSize(orgId, repId, segments, mServerId, mClient, mThrottle, cancellationToken);
            return tasks.Select(t => t.Result).ToList();
        }

        private static Task<long>[] GetBlobsSize(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> segments,
            string serverId,
            BlobServiceClient client,
            Throttle throttle,
            CancellationToken cancellationToken)
        {
            BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(
                serverId, orgId, client);

            var blobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(repId);

            // One task per segment, index-aligned with the input so each result matches its
            // segment by position.
            Task<long>[] tasks = new Task<long>[segments.Count];
            for (int i = 0; i < segments.Count; i++)
            {
                DataObjIdPlusSegment segment = segments[i];
                tasks[i] = GetBlobSizeAsync(
                    segment.ObjId, segment.Segment, blobsPrefix, throttle, containerClient, cancellationToken);
            }

            // Blocks the calling thread; if any task faulted or was cancelled, WaitAll throws an
            // AggregateException.
            Task.WaitAll(tasks);
            return tasks;
        }

        private static async Task<long> GetBlobSizeAsync(
            long revId,
            ulong segment,
            string blobsPrefix,
            Throttle throttle,
            BlobContainerClient containerClient,
            CancellationToken cancellationToken)
        {
            await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                BlobClient blobClient = containerClient.GetBlobClient(
                    AzureBlobKey.GetFullName(blobsPrefix, revId, segment));

                Response<BlobProperties> response = await blobClient.GetPropertiesAsync(
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                BlobProperties props = response;
                if (props == null)
                    return 0;
                // The reported size is the blob content length plus a metadata length computed
                // from the revision id, the segment and the prefix length.
                return props.ContentLength + CalculateBlobMetadataLength.Calculate(
                    revId, segment, blobsPrefix.Length);
            }
            catch (RequestFailedException ex)
            {
                // A missing blob (HTTP 404) counts as size 0; any other request failure propagates
                // to the caller.
                if (ex.Status != 404)
                    throw;
                return 0;
            }
            finally
            {
                // Released in finally so that a failed request does not keep its throttle slot; if
                // WaitAsync itself is cancelled, the try block is never entered and nothing is
                // released.
                throttle.Release();
            }
        }

        readonly string mServerId;
        readonly Throttle mThrottle;
        readonly BlobServiceClient mClient;
    }
}
