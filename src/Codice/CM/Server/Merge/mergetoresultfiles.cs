/*
 * Stores the contents of result files in the blob store, split into fragments. Each fragment is
 * read into a pooled buffer, compressed with ZLib when that succeeds, encrypted when an encryptor
 * is given, and saved as one ObjectData segment keyed by the revision id. A single ObjectData in a
 * single list is reused for every save. The buffer is reused across fragments and returned to the
 * pool at the end. revInfoToUpload and filesToUpload are read by the same index, so they must
 * match in length and order.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Encryption;
using Codice.Utils.Buffers;
using Codice.CM.Data;

namespace Codice.CM.Server.Merge
{
    public static class MergeToResultFiles
    {
        /// <summary>
        /// 256 * 16 * 1024 = 4,194,304 bytes (4 MiB). Example: a 10 MiB file is saved as segments
        /// 0, 1 and 2 of 4, 4 and 2 MiB, with bLast set only on segment 2.
        /// </summary>
        const int MAX_FRAGMET_SIZE = 256 * 16 * 1024;

        public static void Upload(
            uint orgId,
            RepositoryInfo repInfo,
            List<RevisionInfo> revInfoToUpload,
            List<string> filesToUpload,
            IDataEncryptor encryptor)
        {
            // With no files, no buffer is taken from the pool.
            if (revInfoToUpload.Count == 0)
                return;

            FlexibleBufferPool bufferPool = FlexibleBufferPool.Shared;
            byte[] buffer = null;
            try
            {
                IList<ObjectData> data = new List<ObjectData>(1);
                ObjectData objectData = new ObjectData();
                data.Add(objectData);

                for (int fileIndex = 0; fileIndex < revInfoToUpload.Count; fileIndex++)
                {
                    RevisionInfo revInfo = revInfoToUpload[fileIndex];
                    string file = filesToUpload[fileIndex];

                    using (FileStream fileStream = new FileStream(
                               file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // Segments are numbered from 0 for each file.
                        ulong segment = 0;

                        // A do-while, so even an empty file yields one segment: toRead is 0, and
                        // segment 0 is saved with bLast true because Position 0 is not less than
                        // Length 0.
                        do
                        {
                            objectData.FIdObject = revInfo.Id;
                            objectData.DataType = RevisionDataTypeConverter.GetDefaultRevisionDataType(
                                EnumDataType.enData);

                            long remain = fileStream.Length - fileStream.Position;

                            int toRead = remain < MAX_FRAGMET_SIZE ? (int)remain : MAX_FRAGMET_SIZE;

                            buffer = AdjustBuffer(toRead, buffer, bufferPool);
                            // The loop condition checks Position, which advances by what Read
                            // returns, so a short read leaves the rest for the next segment.
                            int bytesRead = fileStream.Read(buffer, 0, toRead);

                            objectData.Segment = segment++;
                            objectData.bLast = fileStream.Position >= fileStream.Length;

                            // Compression may replace the buffer and shrink bytesRead through the
                            // ref arguments. When it reports failure, the data is stored as read
                            // and flagged None.
                            EnumCompressionType compMethod = Compression.
                                TryCompressUsingBufferPool(
                                    EnumCompressionType.ZLib, ref buffer, ref bytesRead, bufferPool) ?
                                EnumCompressionType.ZLib : EnumCompressionType.None;

                            if (encryptor != null)
                            {
                                EncryptData.EncryptUsingBufferPool(
                                    ref buffer,
                                    ref bytesRead,
                                    encryptor,
                                    bufferPool);

                                // The encryption type is OR'd into the compression flags, so one
                                // stored value records both steps.
                                compMethod |= encryptor.EncryptionType;
                            }

                            objectData.Data = buffer;
                            objectData.DataLen = bytesRead;
                            objectData.CompressionType = (short)compMethod;

                            // Each fragment is saved before the next iteration reads into the
                            // shared buffer again.
                            DataStoreFactory.GetBlobStore().SaveFilesData(
                                orgId, repInfo.Id, data);
                        } while (fileStream.Position < fileStream.Length);
                    }
                }
            }
            finally
            {
                // Return the buffer to the pool
                bufferPool.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// Reuses the current buffer when the pool would hand out the same size for the new
        /// request; otherwise the old buffer goes back before a new one is taken. For instance,
        /// when the final fragment is smaller than the earlier ones and the pool sizes it
        /// differently, the buffer is swapped once.
        /// </summary>
        static byte[] AdjustBuffer(int neededSize, byte[] currentBuffer, FlexibleBufferPool pool)
        {
            if (currentBuffer == null)
                return pool.TakeBufferUsingConfiguredWaitTime(neededSize);

            int bufferSize = pool.CalculateBufferSizeForSize(neededSize);

            if (currentBuffer.Length == bufferSize)
                return currentBuffer;

            // We need to get another buffer size
            pool.ReturnBuffer(currentBuffer);
            return pool.TakeBufferUsingConfiguredWaitTime(neededSize);
        }
    }
}
