// Stands in for Azure.Storage.Blobs.Batch's BlobBatchClient, whose package is not served. The
// batch delete is sent as one delete request per blob through the served Azure.Storage.Blobs
// client, all run concurrently; the first failed delete is thrown.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Azure.Storage.Blobs.Models;

namespace Azure.Storage.Blobs.Specialized
{
    public class BlobBatchClient
    {
        public BlobBatchClient(BlobServiceClient client)
        {
            mClient = client;
        }

        public virtual async Task<Response[]> DeleteBlobsAsync(
            IEnumerable<Uri> blobUris,
            DeleteSnapshotsOption snapshotsOption = default,
            CancellationToken cancellationToken = default)
        {
            List<Task<Response>> deletes = new List<Task<Response>>();

            foreach (Uri blobUri in blobUris)
            {
                BlobUriBuilder uriBuilder = new BlobUriBuilder(blobUri);

                BlobClient blobClient = mClient
                    .GetBlobContainerClient(uriBuilder.BlobContainerName)
                    .GetBlobClient(uriBuilder.BlobName);

                deletes.Add(blobClient.DeleteAsync(
                    snapshotsOption, cancellationToken: cancellationToken));
            }

            return await Task.WhenAll(deletes).ConfigureAwait(false);
        }

        readonly BlobServiceClient mClient;
    }

    public static class BlobBatchExtensions
    {
        public static BlobBatchClient GetBlobBatchClient(this BlobServiceClient client)
        {
            return new BlobBatchClient(client);
        }
    }
}
