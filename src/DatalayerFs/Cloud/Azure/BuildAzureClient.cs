/*
 * Creates the Azure blob service client from a connection string with a pinned service version and
 * exponential retries: up to 5 retries, delays starting at 100 ms and never above 30 seconds.
 */
using System;
using Azure.Storage.Blobs;

namespace DatalayerFs.Cloud.Azure
{
    internal static class BuildAzureClient
    {
        internal static BlobServiceClient Build(string storageConnectionString)
        {
            BlobClientOptions options = new(BlobClientOptions.ServiceVersion.V2025_11_05);
            options.Retry.Mode = global::Azure.Core.RetryMode.Exponential;
            options.Retry.MaxRetries = 5;
            options.Retry.MaxDelay = TimeSpan.FromSeconds(30);
            options.Retry.Delay = TimeSpan.FromMilliseconds(100);

            return new BlobServiceClient(storageConnectionString, options);
        }
    }
}
