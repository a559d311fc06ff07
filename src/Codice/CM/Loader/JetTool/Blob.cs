/*
 * Extracts blob contents from a repository's blobs folder by reading the data files directly. It
 * loads the whole blobs.idx index, groups its rows by ObjectId, and writes one output file per
 * ObjectId. For each index row, the blob row is read from the part file its offset falls in, its
 * header is decoded, and its data is decompressed when needed before being appended to that
 * ObjectId's file. Part file and in-file offset both derive from maxBlobFileSize, with NO_LIMIT
 * meaning everything lives in blobs.dat. A failure on one ObjectId is reported on the error
 * stream, and extraction moves on to the next one.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Compression = Codice.CM.Common.Compression;
using Codice.Utils.Buffers;
using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetTool
{
    internal static class Blob
    {
        /// <summary>
        /// Reads the whole index into memory and casts each 21-byte slot after the 10-byte header
        /// to a BlobIndex; a 52-byte index yields entries at offsets 10 and 31.
        /// </summary>
        internal static unsafe List<BlobIndex> LoadIndex(string repBasePath)
        {
            var blobsIndexFilePath = Path.Combine(repBasePath, BLOBS_DATA_NAME_WITHOUT_EXTENSION, BLOBS_INDEX_FILENAME);
            var indices = new List<BlobIndex>();

            // The datalayer writes the index with the repository's first blob: none yet, no
            // blobs.
            if (!File.Exists(blobsIndexFilePath))
                return indices;

            int offset = HEADER_SIZE_IN_BYTES;
            byte[] buffer = File.ReadAllBytes(blobsIndexFilePath);

            fixed (byte* p = buffer)
            {
                for (long readBytesOffset = offset; readBytesOffset < buffer.Length; readBytesOffset += 21) // sizeOf(BlobIndex) = 21
                {
                    var index = *(BlobIndex*)(p + readBytesOffset);

                    indices.Add(index);
                }
            }

            return indices;
        }

        /// <summary>
        /// Output names are zero-padded to the digit count of the number of groups. With 250
        /// groups, Log10 gives 2.39, plus 1 and floored is 3, so the format is "blob{0:D3}" and
        /// ObjectId 7 becomes blob007.
        /// </summary>
        internal static void ExtractAllTo(string repBasePath, string dstPath, long maxBlobFileSize, FlexibleBufferPool bufferPool)
        {
            List<BlobIndex> blobIndices = LoadIndex(repBasePath);
            Console.WriteLine("Extracted {0} blob indexes.", blobIndices.Count);

            Dictionary<int, List<BlobIndex>> groups = GroupByObjectId(blobIndices);
            Console.WriteLine("Found {0} different ObjectIds.", groups.Count);

            double digits = Math.Floor(Math.Log10(groups.Count) + 1);
            string blobFileNameFormat = string.Format("blob{{0:D{0}}}", digits);

            foreach (KeyValuePair<int, List<BlobIndex>> group in groups)
            {
                string blobFileName = string.Format(blobFileNameFormat, group.Key);

                string dstFilePath = Path.Combine(dstPath, blobFileName);
                Console.WriteLine("Saving blob to {0}...", dstFilePath);

                TrySaveBlobToDisk(dstFilePath, group.Value, Path.Combine(repBasePath, BLOBS_DATA_NAME_WITHOUT_EXTENSION), maxBlobFileSize, bufferPool);
            }
        }

        /// <summary>
        /// Rows with ObjectId 0 are left out. Within a group, rows keep their order from the index,
        /// and that is the order their data is written out.
        /// </summary>
        static Dictionary<int, List<BlobIndex>> GroupByObjectId(IList<BlobIndex> blobIndices)
        {
            var groups = new Dictionary<int, List<BlobIndex>>();

            foreach (BlobIndex blobIndex in blobIndices)
            {
                if (blobIndex.ObjectId == 0)
                    continue;

                List<BlobIndex> indices;

                if (groups.TryGetValue(blobIndex.ObjectId, out indices))
                {
                    indices.Add(blobIndex);
                    continue;
                }

                indices = new List<BlobIndex> { blobIndex };
                groups.Add(blobIndex.ObjectId, indices);
            }

            return groups;
        }

        /// <summary>
        /// An exception leaves behind whatever SaveBlobToDisk had already written to dstFilePath
        /// before the failure.
        /// </summary>
        static void TrySaveBlobToDisk(string dstFilePath, List<BlobIndex> blobIndices, string blobsBasePath, long maxBlobFileSize, FlexibleBufferPool bufferPool)
        {
            try
            {
                SaveBlobToDisk(dstFilePath, blobIndices, blobsBasePath, maxBlobFileSize, bufferPool);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("There was an error saving a blob: {0}", ex.Message);
                Console.Error.WriteLine("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing output file, so rerunning an extraction overwrites
        /// earlier results.
        /// </summary>
        static void SaveBlobToDisk(string dstFilePath, List<BlobIndex> blobIndices, string blobsBasePath, long maxBlobFileSize, FlexibleBufferPool bufferPool)
        {
            using (FileStream stream = new FileStream(dstFilePath, FileMode.Create))
            {
                foreach (BlobIndex blobIndex in blobIndices)
                {
                    BlobRow blobRow = ReadBlobRow(blobsBasePath, blobIndex.Offset, maxBlobFileSize);
                    WriteToStream(blobRow.Data, (EnumCompressionType)blobRow.Compression, stream, bufferPool);
                }
            }
        }

        /// <summary>
        /// Uncompressed data is written as is. Otherwise it is expanded into a pooled buffer, which
        /// goes back to the pool in finally even if decompression or the write throws.
        /// </summary>
        static void WriteToStream(byte[] data, EnumCompressionType compression, Stream stream, FlexibleBufferPool bufferPool)
        {
            if (compression == EnumCompressionType.None)
            {
                stream.Write(data, 0, data.Length);
                return;
            }

            byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(
                5242880);

            try
            {
                int uncompressedLength = Compression.Uncompress(compression, data, data.Length, buffer);
                stream.Write(buffer, 0, uncompressedLength);
            }
            finally
            {
                bufferPool.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// An INVALID_OFFSET row returns BlobRow.Empty without opening any file. Example: with
        /// blobFileSize 1000 and offset 2500, partIndex is 2, so the row is read from blobs.2.dat
        /// at relative offset 500; part 0 always maps to blobs.dat.
        /// </summary>
        static BlobRow ReadBlobRow(string blobsBasePath, long blobOffset, long blobFileSize)
        {
            if (blobOffset == INVALID_OFFSET)
            {
                // Empty buffer for blobs so we didn't have to read from disk
                return BlobRow.Empty;
            }

            var partIndex = blobFileSize == NO_LIMIT ?
                0 :
                (uint)(blobOffset / blobFileSize);

            var blobsDataFilename = partIndex == 0 ?
                BLOBS_DATA_ZERO_FILE :
                BLOBS_DATA_N_FILE_PREFIX + partIndex + BLOBS_DATA_EXTENSION;

            var blobsDataFilepath = Path.Combine(blobsBasePath, blobsDataFilename);

            var lockedStorageFile = LockedStorageFile.Build(
                blobsDataFilepath, DATALAYER_FS_VERSION, Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

            PlasticBinaryReader reader = lockedStorageFile.AcquireBinaryReader(out _);

            try
            {
                BlobRow row = default(BlobRow);

                ReadBlob(reader, GetRelativeFileOffset(blobOffset, blobFileSize), ref row);

                return row;
            }
            finally
            {
                lockedStorageFile.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Seeks to the row, reads its header fields, then reads Length bytes of data. A zero
        /// Length reuses the shared empty array instead of allocating one.
        /// </summary>
        static void ReadBlob(PlasticBinaryReader reader, long relativeOffset, ref BlobRow result)
        {
            reader.Seek(relativeOffset, SeekOrigin.Begin);

            ReadBlobFields(reader, ref result);

            if (result.Length == 0)
            {
                result.Data = mEmptyBuffer;
                return;
            }

            result.Data = reader.ReadBytes(result.Length);
        }

        /// <summary>
        /// The read order must follow the on-disk layout: an Int16 compression value, a boolean
        /// IsLast flag, then an Int32 data length.
        /// </summary>
        static void ReadBlobFields(PlasticBinaryReader reader, ref BlobRow data)
        {
            data.Compression = reader.ReadInt16();
            data.IsLast = reader.ReadBoolean();
            data.Length = reader.ReadInt32();
        }

        /// <summary>
        /// Matches the part-file choice in ReadBlobRow: 2500 with fileSize 1000 gives 500, within
        /// blobs.2.dat.
        /// </summary>
        static long GetRelativeFileOffset(long dataOffset, long fileSize)
        {
            // NO_LIMIT matches the part-file choice in ReadBlobRow.
            if (fileSize == NO_LIMIT) // bigfiles enabled, just return offset
                return dataOffset;

            return dataOffset % fileSize;
        }

        /// <summary>
        /// Prints ObjectId, Segment, Type and Offset in fixed-width columns.
        /// </summary>
        static void PrintIndex(BlobIndex index)
        {
            string line = "{0,9} {1,3} {2,3} {3,10}";

            Console.WriteLine(line, index.ObjectId, index.Segment, index.Type, index.Offset);
        }

        /// <summary>
        /// A single shared zero-length array handed out for every empty blob.
        /// </summary>
        static readonly byte[] mEmptyBuffer = new byte[0];

        const string BLOBS_DATA_NAME_WITHOUT_EXTENSION = "blobs";
        const string BLOBS_DATA_EXTENSION = ".dat";
        const string BLOBS_DATA_ZERO_FILE = "blobs.dat";
        const string BLOBS_DATA_N_FILE_PREFIX = "blobs.";
        const string BLOBS_INDEX_FILENAME = "blobs.idx";

        const int HEADER_SIZE_IN_BYTES = 10;
        const long NO_LIMIT = -1;
        const int DATALAYER_FS_VERSION = 1;
        const long INVALID_OFFSET = -1;
    }
}
