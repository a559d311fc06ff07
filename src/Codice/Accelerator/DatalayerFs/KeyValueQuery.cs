/*
 * Answers key-value lookups for a namespace and hands out blocks of new value ids. Key lookups go
 * straight to KeyValuesQuery over the shared storage files. Id allocation reserves a block from
 * the sequences and expands it into a list.
 */
using System;
using System.Collections.Generic;
using Codice.Accelerator.Common;
using Codice.Accelerator.Data;
using Codice.Accelerator.DatalayerFs.Dataqueries;

namespace Codice.Accelerator.DatalayerFs
{
    /// <summary>
    /// Stateless apart from the sequences and storage files shared with the data layer that built
    /// it.
    /// </summary>
    internal class KeyValueQuery : IKeyValueQuery
    {
        List<ValueInfo> IKeyValueQuery.GetKeyValues(
            UInt32 orgId,
            UInt32 namespaceId,
            List<UInt128> keys)
        {
            return KeyValuesQuery.FindValuesInfosFromKeys(
                orgId,
                namespaceId,
                keys,
                mStorageFiles);
        }

        /// <summary>
        /// The sequence call returns the first id of a reserved block of count ids. For example,
        /// count 3 with a start of 100 gives [100, 101, 102]. A count of 0 gives an empty list.
        /// </summary>
        List<UInt32> IKeyValueQuery.GetNextValueIds(UInt32 orgId, UInt32 namespaceId, UInt32 count)
        {
            UInt32 nextValueId = mSequences.GetNextValueIds(orgId, namespaceId, count);
            List<UInt32> ids = new List<UInt32>((int)count);
            for (UInt32 i = 0; i < count; ++i)
            {
                ids.Add(nextValueId + i);
            }
            return ids;
        }

        internal KeyValueQuery(ISequences sequences, StorageFiles storageFiles)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
        }

        private readonly ISequences mSequences;
        private readonly StorageFiles mStorageFiles;
    }
}
