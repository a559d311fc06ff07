/*
 * Builds an Amazon S3 client for the named region that retries a failed request up to five times,
 * using either explicit keys or the SDK's default credential lookup.
 */
using System;

using Amazon.S3;
using Amazon.Runtime;
using Amazon;

namespace DatalayerFs.Cloud.S3
{
    internal static class BuildS3Client
    {
        internal static AmazonS3Client BuildClient(
            string awsAccessKeyId,
            string awsSecretAccessKey,
            string region)
        {
            AmazonS3Config config = new AmazonS3Config
            {
                MaxErrorRetry = 5,
                RegionEndpoint = RegionEndpoint.GetBySystemName(region)
            };

            // The sentinel id matches in any letter case, and the secret key is then ignored.
            if ("AWS_Fallback_Credentials".Equals(
                    awsAccessKeyId, StringComparison.InvariantCultureIgnoreCase))
                return new AmazonS3Client(config);

            return new AmazonS3Client(
                awsAccessKeyId, awsSecretAccessKey, config);
        }
    }
}
