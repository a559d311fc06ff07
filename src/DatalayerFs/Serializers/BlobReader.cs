using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads the blob index file (BlobIndex entries) and the blobs that BlobWriter appends to the
    /// blob data files. A blob offset is global: file number times the data file size, plus the
    /// position inside that file.
    /// </summary>
    internal static class BlobReader
    {
        internal static long GetFileOffset(long globalOffset, long blobDataFileSize)
        {
            return globalOffset % blobDataFileSize;
        }

        internal static uint GetFileNumber(long globalOffset, long blobDataFileSize)
        {
            return (uint)(globalOffset / blobDataFileSize);
        }

        /// <summary>
        /// Reads the blob that starts at offset. The data goes into blob.Data when it is big
        /// enough, else into a new buffer of the exact length.
        /// </summary>
        internal static void ReadBufferedBlob(PlasticBinaryReader reader, long offset, ref BlobRow blob)
        {
            reader.GetInnerStream().Seek(offset, SeekOrigin.Begin);

            blob.Compression = reader.ReadInt16();
            blob.IsLast = reader.ReadBoolean();
            blob.Length = reader.ReadInt32();

            if (blob.Data == null || blob.Data.Length < blob.Length)
                blob.Data = new byte[blob.Length];

            int read = 0;
            while (read < blob.Length)
            {
                int n = reader.Read(blob.Data, read, blob.Length - read);
                if (n == 0)
                    throw new EndOfStreamException(string.Format(
                        "The blob at offset {0} is truncated: {1} of {2} bytes", offset, read, blob.Length));
                read += n;
            }
        }

        /// <summary>
        /// Reads the blobs at the given global offsets, each into its own buffer of the exact
        /// length. Negative offsets (no blob) are skipped.
        /// </summary>
        internal static Dictionary<long, BlobRow> ReadBlobsIndexedByOffset(
            uint orgId, RepId repId, List<long> offsets, StorageFiles storageFiles)
        {
            Dictionary<long, BlobRow> result = new Dictionary<long, BlobRow>();

            foreach (IGrouping<uint, long> fileOffsets in offsets
                .Where(o => o >= 0)
                .Distinct()
                .GroupBy(o => GetFileNumber(o, storageFiles.BlobDataFileSize)))
            {
                LockedStorageFile dataFile = storageFiles.GetRepositoryBlobDataFile(orgId, repId, fileOffsets.Key);

                long fileSize;
                PlasticBinaryReader reader = dataFile.AcquireBinaryReader(out fileSize);
                try
                {
                    foreach (long offset in fileOffsets)
                    {
                        BlobRow blob = new BlobRow();
                        ReadBufferedBlob(reader, GetFileOffset(offset, storageFiles.BlobDataFileSize), ref blob);
                        result[offset] = blob;
                    }
                }
                finally
                {
                    dataFile.ReleaseReader(reader);
                }
            }

            return result;
        }

        /// <summary>
        /// The live entries of the blob index.
        /// </summary>
        internal static List<BlobIndex> ReadAll(IMemoryMappedStorageFile indexFile)
        {
            return RowFile<BlobIndex>.Read(null, indexFile, IsLive);
        }

        /// <summary>
        /// Offsets, inside the index file, of the entries of the given objects.
        /// </summary>
        internal static List<long> ReadOffsetsFromIndexByObjectId(HashSet<int> objIds, IMemoryMappedStorageFile indexFile)
        {
            return RowFile<BlobIndex>.ReadWithOffsets(null, indexFile, IsLive)
                .Where(e => objIds.Contains(e.Row.ObjectId))
                .Select(e => e.Offset)
                .ToList();
        }

        /// <summary>
        /// Offsets, inside the index file, of the entries of the given (object, segment) pairs;
        /// objIds[i] goes with segments[i].
        /// </summary>
        internal static List<long> ReadOffsetsFromIndexByObjectIdAndSegment(
            List<long> objIds, List<ulong> segments, IMemoryMappedStorageFile indexFile)
        {
            HashSet<(int, long)> pairs = new HashSet<(int, long)>();
            for (int i = 0; i < objIds.Count; i++)
                pairs.Add(((int)objIds[i], (long)segments[i]));

            return RowFile<BlobIndex>.ReadWithOffsets(null, indexFile, IsLive)
                .Where(e => pairs.Contains((e.Row.ObjectId, e.Row.Segment)))
                .Select(e => e.Offset)
                .ToList();
        }

        internal static Dictionary<uint, List<BlobIndex>> GroupByFileNumber(
            List<BlobIndex> indexes, long blobDataFileSize)
        {
            Dictionary<uint, List<BlobIndex>> result = new Dictionary<uint, List<BlobIndex>>();

            foreach (BlobIndex index in indexes)
            {
                uint fileNumber = GetFileNumber(index.Offset, blobDataFileSize);

                List<BlobIndex> fileIndexes;
                if (!result.TryGetValue(fileNumber, out fileIndexes))
                {
                    fileIndexes = new List<BlobIndex>();
                    result.Add(fileNumber, fileIndexes);
                }

                fileIndexes.Add(index);
            }

            return result;
        }

        /// <summary>
        /// The bytes the blobs of each given revision take in the blob data files, headers
        /// included, keyed by revision id; a revision without blobs is left out.
        /// </summary>
        internal static Dictionary<int, long> GetBlobDataSizeFromRevisions(
            uint orgId, RepId repId, HashSet<int> revIds, StorageFiles storageFiles)
        {
            List<BlobIndex> indexes = ReadAll(storageFiles.GetRepositoryBlobIndexFile(orgId, repId))
                .Where(e => revIds.Contains(e.ObjectId) && e.Offset >= 0)
                .ToList();

            Dictionary<int, long> result = new Dictionary<int, long>();

            foreach (IGrouping<uint, BlobIndex> fileIndexes in indexes.GroupBy(
                e => GetFileNumber(e.Offset, storageFiles.BlobDataFileSize)))
            {
                LockedStorageFile dataFile = storageFiles.GetRepositoryBlobDataFile(orgId, repId, fileIndexes.Key);

                long fileSize;
                PlasticBinaryReader reader = dataFile.AcquireBinaryReader(out fileSize);
                try
                {
                    foreach (BlobIndex index in fileIndexes)
                    {
                        reader.GetInnerStream().Seek(
                            GetFileOffset(index.Offset, storageFiles.BlobDataFileSize) + sizeof(short) + sizeof(bool),
                            SeekOrigin.Begin);

                        long size;
                        result.TryGetValue(index.ObjectId, out size);
                        result[index.ObjectId] = size + BlobRow.HeaderSize + reader.ReadInt32();
                    }
                }
                finally
                {
                    dataFile.ReleaseReader(reader);
                }
            }

            return result;
        }

        internal static bool IsLive(ref BlobIndex index)
        {
            return index.ObjectId != -1;
        }
    }
}
