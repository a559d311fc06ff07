/*
 * Saves and deletes the key-value entries of a namespace across two memory-mapped files: a values
 * file and a keys index file. Saving writes the values first and then writes index entries that
 * point at the values' positions. Deleting removes the keys from the index first and then deletes
 * the values at the positions it got back.
 */
using System;
using System.Collections.Generic;
using Codice.Accelerator.Common;
using Codice.Accelerator.Data;
using Codice.Accelerator.DatalayerFs.Serializers;

namespace Codice.Accelerator.DatalayerFs
{
    internal class KeyValueStore : IKeyValueStore
    {
        /// <summary>
        /// keys[i] is stored with values[i]. KeyWriter matches each key to the value position at
        /// the same index.
        /// </summary>
        void IKeyValueStore.SaveKeyValues(
            UInt32 orgId,
            UInt32 namespaceId,
            List<UInt128> keys,
            List<ValueInfo> values)
        {
            StreamWriteMemoryMappedFile valuesFile = mStorageFiles.GetNamespaceValuesFile(
                orgId,
                namespaceId);
            StreamWriteMemoryMappedFile keysIndexFile = mStorageFiles.GetNamespaceKeysIndexFile(
                orgId,
                namespaceId);

            // Values must be written before keys, because each key entry records the position of
            // its value in the values file.
            List<Int64> valueFilePositions = ValueWriter.Write(values, valuesFile);
            KeyWriter.Write(keys, valueFilePositions, keysIndexFile);
        }

        List<UInt32> IKeyValueStore.DeleteKeyValues(UInt32 orgId, UInt32 namespaceId, List<UInt128> keys)
        {
            StreamWriteMemoryMappedFile valuesFile = mStorageFiles.GetNamespaceValuesFile(
                orgId,
                namespaceId);
            StreamWriteMemoryMappedFile keysIndexFile = mStorageFiles.GetNamespaceKeysIndexFile(
                orgId,
                namespaceId);

            // Only keys found in the index add a position. Only those positions are then deleted
            // in the values file.
            List<Int64> valueFilePositions = KeyDeleter.Delete(keys, keysIndexFile);

            // Returns whatever ValueWriter.Delete reports for the removed values.
            return ValueWriter.Delete(valueFilePositions, valuesFile);
        }

        internal KeyValueStore(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        private readonly StorageFiles mStorageFiles;
    }
}
