/*
 * Gets each purge revision's stored data size from the repository's local blob storage by handing
 * the distinct revision ids and the storage files to BlobReader.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.Purge
{
    internal class GetJetStorageDataSize : CalculateRevisionsToPurge.IGetStorageDataSize
    {
        internal GetJetStorageDataSize(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        Dictionary<int, long> CalculateRevisionsToPurge.IGetStorageDataSize.FromRevisions(
            uint orgId, RepId repId, List<RevisionRow> revisionsToPurge, CancellationToken cancellationToken)
        {
            // ToHashSet collapses duplicate revision ids, so each revision is looked up once.
            return BlobReader.GetBlobDataSizeFromRevisions(
                orgId, repId, revisionsToPurge.Select(r => r.Id).ToHashSet(), mStorageFiles);
        }

        readonly StorageFiles mStorageFiles;
    }
}
