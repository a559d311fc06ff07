/*
 * Writes the blob files carried in a data packet into a namespace folder, and deletes the files
 * that belong to a set of value ids. Inserting reads the packet file entry by entry and writes
 * each entry through CacheFile with its object id, compression, segment and last-segment flag.
 * Removing finds every revision file of the given ids and deletes each one with retries. Both
 * operations resolve the folder through the same delegate that the blob query uses.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Accelerator.Data;
using Codice.CM.Common.Serialization;
using Codice.CM.PlasticCacheServer;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.Accelerator.DatalayerFs
{
    public class BlobStore : IBlobStore
    {
        void IBlobStore.InsertDataPacket(
            UInt32 orgId,
            UInt32 namespaceId,
            DataPacket packet)
        {
            string namespaceFolder = mGetNamespaceFolder(orgId, namespaceId);

            // fileData is reused for every entry. Its Data buffer is taken once and refilled by
            // each ReadFileData call.
            PacketFileReader.FileData fileData = new PacketFileReader.FileData();
            PacketFileReader reader = packet.GetReader();
            try
            {
                // The buffer is sized to the whole packet, so any single entry in it fits. The
                // packet size is cast to Int32.
                Int32 size = (Int32)packet.GetSize();
                fileData.Data = mBufferPool.TakeBufferUsingConfiguredWaitTime(size);

                // The namespace folder is not checked here, unlike in RemoveValuesData. Creating
                // it, if needed, is left to CacheFile.Write.
                while (!reader.Eof())
                {
                    // length is the byte count of this entry. Only that many bytes of the shared
                    // buffer are written.
                    Int32 length = reader.ReadFileData(ref fileData);
                    CacheFile.Write(
                        namespaceFolder,
                        fileData.objId,
                        fileData.compression,
                        fileData.segment,
                        fileData.bLastSegment,
                        fileData.Data, length);
                }
            }
            finally
            {
                // The buffer is returned before the reader is closed. Both happen even when a
                // write throws partway through the packet.
                mBufferPool.ReturnBuffer(fileData.Data);
                reader.CloseRead();
            }
        }

        /// <summary>
        /// Deletes every cached file for the given ids, whatever their segment. Files that are not
        /// found are simply absent from the list.
        /// </summary>
        void IBlobStore.RemoveValuesData(
            UInt32 orgId,
            UInt32 namespaceId,
            List<UInt32> ids)
        {
            string namespaceFolder = mGetNamespaceFolder(orgId, namespaceId);
            // A missing folder means there is nothing to delete, so this returns without error.
            if (!Directory.Exists(namespaceFolder))
                return;

            // ids are widened to Int64 to match what FindCacheRevisionFiles.Find expects.
            List<string> files = FindCacheRevisionFiles.Find(namespaceFolder, ids.ConvertAll(id => (Int64)id));

            foreach (string file in files)
            {
                // Each file gets up to 5 delete attempts. The result is ignored, so a file that
                // still can't be deleted does not stop the rest.
                CacheFile.TryDeleteWithRetries(file, 5);
            }
        }

        internal BlobStore(
            Func<UInt32, UInt32, string> getNamespaceFolder,
            FlexibleBufferPool bufferPool)
        {
            mGetNamespaceFolder = getNamespaceFolder;
            mBufferPool = bufferPool;
        }

        private readonly Func<UInt32, UInt32, string> mGetNamespaceFolder;
        private readonly FlexibleBufferPool mBufferPool;
    }
}
