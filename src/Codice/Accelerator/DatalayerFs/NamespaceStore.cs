using Codice.Accelerator.Data;
using Codice.Accelerator.DatalayerFs.Caches;
using Codice.Accelerator.DatalayerFs.Serializers;
using Codice.CM.Server;

using DatalayerFs.Serializers.Names;

namespace Codice.Accelerator.DatalayerFs
{
    /// <summary>
    /// Creates namespaces: the name goes to the names file, the row to the namespaces file, and
    /// the pair to the namespace cache. Creation is serialized per organization.
    /// </summary>
    internal class NamespaceStore : INamespaceStore
    {
        void INamespaceStore.CreateNamespacesData(uint orgId)
        {
            mStorageFiles.GetNamespacesFile(orgId);
            mStorageFiles.GetNamespaceNamesFile(orgId);
        }

        /// <summary>
        /// A namespace created meanwhile under the same name is returned instead of a second one.
        /// </summary>
        uint INamespaceStore.CreateNamespace(uint orgId, string namespaceName)
        {
            mNamespaceCreationLock.Acquire(orgId);

            try
            {
                uint namespaceId;
                if (mNamespaceCache.TryGetId(orgId, namespaceName, out namespaceId))
                    return namespaceId;

                namespaceId = mSequences.GetNextNamespacesObjectId();

                long nameOffset = NameWriter.Write(
                    namespaceName, mStorageFiles.GetNamespaceNamesFile(orgId));

                NamespaceRow row = new NamespaceRow(namespaceId, nameOffset);
                NamespaceWriter.Write(ref row, mStorageFiles.GetNamespacesFile(orgId));

                mNamespaceCache.Set(orgId, namespaceName, namespaceId);

                return namespaceId;
            }
            finally
            {
                mNamespaceCreationLock.Release(orgId);
            }
        }

        internal NamespaceStore(
            ISequences sequences,
            StorageFiles storageFiles,
            NamespaceCache namespaceCache,
            ILockPerOrganization namespaceCreationLock)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
            mNamespaceCache = namespaceCache;
            mNamespaceCreationLock = namespaceCreationLock;
        }

        readonly ISequences mSequences;
        readonly StorageFiles mStorageFiles;
        readonly NamespaceCache mNamespaceCache;
        readonly ILockPerOrganization mNamespaceCreationLock;
    }
}
