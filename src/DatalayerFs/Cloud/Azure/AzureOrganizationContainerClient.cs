/*
 * Returns the blob container for one organization of a server, named by OrganizationContainerName,
 * and creates it first if it is missing; CreateIfNotExists is a service call made on every Get.
 */
using Azure.Storage.Blobs;

namespace DatalayerFs.Cloud.Azure
{
    internal static class AzureOrganizationContainerClient
    {
        internal static BlobContainerClient Get(
            string serverId,
            uint orgId,
            BlobServiceClient client)
        {
            BlobContainerClient containerClient = client.GetBlobContainerClient(
                OrganizationContainerName.Get(serverId, orgId));

            containerClient.CreateIfNotExists();

            return containerClient;
        }
    }
}
