/*
 * Copies segment blobs for one organization and repository from another server's Azure container
 * and hands them to the destination uploader. MigrateAsync starts one
 * DownloadAzureBlob.MigrateAsync per request, all sharing the throttle, the download path and the
 * uploader, and awaits them together. It then sorts each request into the data or no-data list
 * according to its task's boolean result.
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
using Azure.Storage.Blobs.Specialized;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud.Azure
{
    internal sealed class MigrateFromForeignAzure : IMigrateFromForeignCloud, IDisposable
    {
        internal MigrateFromForeignAzure(
            string foreignServerId,
            UploadWriteCacheToCloud uploadToDestination,
            Throttle throttle,
            BlobServiceClient client)
        {
            mForeignServerId = foreignServerId;
            mUploadToDestination = uploadToDestination;
            mThrottle = throttle;
            mClient = client;
        }

        void IDisposable.Dispose() { }

        async Task<MigrateFromForeignCloudResult> IMigrateFromForeignCloud.MigrateAsync(
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            string baseDownloadPath,
            CancellationToken cancellationToken)
        {
            BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(
                mForeignServerId, orgId, mClient);

            // Each request's blob name combines this repository prefix with the request's object
            // id and segment.
            var repBlobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(repId);

            List<Task<bool>> responseTasks = requests
                .Select(r => DownloadAzureBlob.MigrateAsync(
                    orgId,
                    repId,
                    r,
                    baseDownloadPath,
                    AzureBlobKey.GetFullName(
                        repBlobsPrefix, r.ObjId, r.Segment),
                    mUploadToDestination,
                    mThrottle,
                    containerClient,
                    cancellationToken))
                .ToList();

            // WhenAll keeps the order of responseTasks, so responses[i] belongs to requests[i]; if
            // any task fails, the await rethrows and no result is built.
            var responses = await Task.WhenAll(responseTasks).ConfigureAwait(false);

            var result = new MigrateFromForeignCloudResult();
            for (int i = 0; i < responses.Length; i++)
            {
                var response = responses[i];
                // A true response means the blob returned data for that request.
                if (response)
                    result.RequestsThatReturnedData.Add(requests[i]);
                else
                    result.RequestsThatReturnedNoData.Add(requests[i]);
            }

            return result;
        }

        readonly string mForeignServerId;
        readonly UploadWriteCacheToCloud mUploadToDestination;
        readonly Throttle mThrottle;
        readonly BlobServiceClient mClient;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
