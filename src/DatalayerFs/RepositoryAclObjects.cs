/*
 * Gives the per-repository branches, labels, attributes, links and secured-items files as one
 * array, next to a fixed table of five struct sizes.
 */
using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    internal static class RepositoryAclObjects
    {
        /// <summary>
        /// Holds five entries, the same number as the files TryGetFiles returns.
        /// </summary>
        internal static readonly int[] StructSizes = new int[]
        {
            52,
            48,
            44,
            44,
            32,
        };

        internal static IMemoryMappedStorageFile[] TryGetFiles(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            return new IMemoryMappedStorageFile[]
            {
                storageFiles.TryGetRepositoryBranchesFile(orgId, repId),
                storageFiles.TryGetRepositoryLabelsFile(orgId, repId),
                storageFiles.TryGetRepositoryAttributesFile(orgId, repId),
                storageFiles.TryGetRepositoryLinksFile(orgId, repId),
                storageFiles.TryGetRepositorySecuredItemsFile(orgId, repId),
            };
        }
    }
}
