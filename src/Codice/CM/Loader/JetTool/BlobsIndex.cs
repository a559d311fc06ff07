/*
 * Checks and repairs a repository's blob index, a file of fixed-size entries that map object ids
 * and segments to data offsets in numbered blob data files. CheckIntegrityOfRepository reads the
 * live entries, rejects bad fields and duplicated object/segment pairs, groups the rest by data
 * file and checks that each blob header and payload lies inside its file, collecting the index
 * offsets of bad entries. DeleteWrongIndexEntries passes those offsets to DeleteIndexEntries,
 * which stamps -1 over each entry. RestoreIndexEntries scans the blobs stored between two indexed
 * blobs, hashes them, and writes new entries into the gap for revisions with missing data that
 * match by size and MD5.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using Codice.CM.Server;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Compression = Codice.CM.Common.Compression;
using Codice.Utils.Buffers;
using DatalayerFs;
using DatalayerFs.Serializers;

using SilentActiveAlertTopic = Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic;

namespace Codice.CM.Loader.JetTool
{
    internal static class BlobsIndex
    {
        /// <summary>
        /// Bytes per blob data file (2^32), used when a caller passes -1. A global data offset is
        /// split by this size into a file number and an in-file offset, so offset 4294967396 is
        /// byte 100 of file 1.
        /// </summary>
        const long DEFAULT_BLOB_FILE_MAX_SIZE = 4294967296L;
        /// <summary>
        /// The index file starts with a 10-byte header and entries follow back to back, so every
        /// valid entry offset is 10 + 21·k (10, 31, 52, ...).
        /// </summary>
        const int BLOB_INDEX_HEADER_SIZE = 10;
        /// <summary>
        /// Entries are read and written by overlaying a BlobIndex struct on the mapped bytes.
        /// WriteBlobIndexes strides by the struct's size while the scans and the gap check stride
        /// by this value, so the two must agree.
        /// </summary>
        const int BLOB_INDEX_ENTRY_SIZE = 21;
        const int BLOB_INDEX_FILE_FORMAT_VERSION = 1;
        const int BLOB_FILE_FORMAT_VERSION = 1;
        const int OBJECT_ID_FILE_FORMAT_VERSION = 1;
        /// <summary>
        /// Pooled buffer sizes requested for one blob payload as stored (4 MiB) and after
        /// decompression (8 MiB).
        /// </summary>
        const int COMPRESSED_BUFFER_SIZE = 4194304;
        const int UNCOMPRESSED_BUFFER_SIZE = 8388608;
        /// <summary>
        /// Data offset that IsValidEntry accepts instead of a positive one. GroupByFileNumber
        /// leaves such entries out, so they are never checked against a blob file.
        /// </summary>
        const long BLOB_GENERATED_INDEX_OFFSET = -1;

        /// <summary>
        /// Everything lives under the repository's blobs subdirectory: the index is blobs.idx, data
        /// file 0 is blobs.dat and data file N is blobs.N.dat (see GetBlobFilePath).
        /// </summary>
        const string REP_BLOBS_DIRECTORY = "blobs";
        const string BLOBS_INDEX_FILE_NAME = "blobs.idx";
        const string BLOBS_FILE_NAME = "blobs.dat";
        const string BLOBS_FILE_NAME_BASE = "blobs.";
        const string BLOBS_FILENAME_SUFFIX = ".dat";

        /// <summary>
        /// Accepts either one repository directory or a directory holding several. The path is made
        /// absolute first, so the repository test and the enumeration both see a full path. Results
        /// are only printed; the wrong offsets returned by each check are not used here.
        /// </summary>
        internal static void CheckIntegrity(string
            basePath,
            long blobDataFileSize
        )
        {
            basePath = Path.GetFullPath(basePath);

            if (RepositoryBasePath.IsRepositoryPath(basePath))
            {
                CheckIntegrityOfRepository(basePath, blobDataFileSize);
                return;
            }

            List<string> repBasePaths =
               RepositoryBasePath.GetRepositoryPathsFromBasePath(basePath);

            // When nothing is found, the method reports and returns without error.
            if (repBasePaths.Count == 0)
            {
                Console.Write("No repository found on '{0}'", basePath);
                return;
            }

            foreach (string repBasePath in repBasePaths)
            {
                CheckIntegrityOfRepository(repBasePath, blobDataFileSize);
            }
        }

        /// <summary>
        /// Marks one entry deleted. The offset must be the byte position of the entry in the index
        /// file, as printed by the integrity check.
        /// </summary>
        internal static void DeleteIndexEntry
        (
            string indexFilePath,
            long indexOffset
        )
        {
            DeleteIndexEntries(indexFilePath, new List<long>() { indexOffset });
        }

        /// <summary>
        /// Runs the full integrity check first, so the deleted set is exactly the offsets it
        /// reported. Entries are stamped rather than removed, so the index file keeps its size and
        /// the other entry offsets stay where they were.
        /// </summary>
        internal static void DeleteWrongIndexEntries
        (
            string repBasePath,
            long blobDataFileSize
        )
        {
            List<long> indexEntriesToDelete =
                CheckIntegrityOfRepository(repBasePath, blobDataFileSize);

            Console.WriteLine("Deleting wrong index entries...");

            DeleteIndexEntries(GetBlobIndexFilePath(repBasePath), indexEntriesToDelete);
        }

        /// <summary>
        /// Rebuilds index entries lost from a gap in the index. The two offsets are the index
        /// entries just before and after the gap, and their data offsets bound the stretch of blob
        /// data to scan. Found blobs are matched to revisions whose data is missing, first as
        /// single blobs and then as multi-segment runs. The new entries are written into the gap
        /// right after the previous entry.
        /// </summary>
        internal static void RestoreIndexEntries(
            string repBasePath,
            long previousBlobIndexEntryOffset,
            long nextBlobIndexEntryOffset,
            int minMissingCsetToHandle,
            int maxMissingCsetToHandle,
            long blobDataFileSize,
            FlexibleBufferPool bufferPool)
        {
            // -1 selects the default data file size. The value must match the size the data files
            // are laid out with, or the offset split picks the wrong file and position.
            if (blobDataFileSize == -1)
                blobDataFileSize = DEFAULT_BLOB_FILE_MAX_SIZE;

            Console.WriteLine("Looking for revisions with missing data...");

            // Only the data offsets of these two entries are used, as the start and the end of the
            // scan.
            BlobIndex previousIndex =
                ReadBlobIndex(repBasePath, previousBlobIndexEntryOffset);
            BlobIndex nextIndex =
                ReadBlobIndex(repBasePath, nextBlobIndexEntryOffset);

            // Only non-empty file revisions are considered, then narrowed to those that the data
            // check reports as missing data.
            List<RevisionRow> notEmptyFileRevs =
                RevisionDataIntegrity.GetNotEmptyFileRevisions(repBasePath);

            List<RevisionRow> fileRevisionsWithMissingData =
                RevisionDataIntegrity.GetFileRevisionsWithMissingData(notEmptyFileRevs,
                    repBasePath);

            // Keeps revisions in the requested changeset range plus unplaced ones with a negative
            // changeset id.
            List<RevisionRow> filteredFileRevisionsWithMissingData =
                FilterByChangesetRange(
                    fileRevisionsWithMissingData,
                    minMissingCsetToHandle,
                    maxMissingCsetToHandle);

            Console.WriteLine(
                $"Looking for data of " +
                $"{filteredFileRevisionsWithMissingData.Count}" +
                " revisions with missing data in changeset range...");

            // The count is captured before matching because both Fill methods remove each matched
            // revision from the list. The final message therefore computes restored revisions as
            // this count minus what is left.
            int filteredFileRevisionsLength = filteredFileRevisionsWithMissingData.Count;

            // First pass: every blob in the scanned range that can be hashed as a single unit.
            List<LostSmallFileBlobInfo> lostBlobInfos =
                ReadSmallFilesLostBlobInfos(
                    repBasePath, previousIndex, nextIndex, blobDataFileSize, bufferPool);

            List<BlobIndex> blobIndexesToAdd =
                FillBlobIndexForSmallFilesWithMissingRevisionData(
                     lostBlobInfos, filteredFileRevisionsWithMissingData);

            // The big-file pass runs only while revisions remain unmatched. It skips data offsets
            // already claimed by small-file matches, so no blob gets two entries.
            if (filteredFileRevisionsWithMissingData.Count > 0)
            {
                List<LostBigFileBlobInfo> lostBigFilesBlobInfos =
                    ReadPossibleBigFilesLostBlobInfos(repBasePath,
                        previousIndex, nextIndex,
                        new HashSet<long>(blobIndexesToAdd.Select(b => b.Offset)),
                        blobDataFileSize, bufferPool);

                blobIndexesToAdd.AddRange(
                    FillBlobIndexForBigFilesWithMissingRevisionData(
                        lostBigFilesBlobInfos, filteredFileRevisionsWithMissingData));
            }

            // New entries start right after the previous entry. Example: previous at 115 and next
            // at 199 give a start of 136 and room for 3 entries (136 + 3·21 = 199); a fourth would
            // end at 220 and trigger the exception.
            long indexToAddOffset = previousBlobIndexEntryOffset
                                    + BLOB_INDEX_ENTRY_SIZE;

            if (indexToAddOffset + (blobIndexesToAdd.Count
                                    * BLOB_INDEX_ENTRY_SIZE) > nextBlobIndexEntryOffset)
            {
                throw new Exception(
                    "To many indexes for the hole. Something is wrong");
            }

            // An empty list opens the index and writes nothing.
            WriteBlobIndexes(repBasePath, indexToAddOffset, blobIndexesToAdd);

            Console.WriteLine(
                $"Restored the blob index for " +
                $"{filteredFileRevisionsLength - filteredFileRevisionsWithMissingData.Count}" +
                $" of {filteredFileRevisionsLength} revisions with misssing data.");
        }

        /// <summary>
        /// Greedy match: each lost blob takes the first remaining revision with the same size and
        /// the same MD5, producing a segment 0, type 0 entry at the blob's data offset. The matched
        /// revision is removed from the caller's list, so a later blob with the same content cannot
        /// claim it, and the caller sees what stays unmatched.
        /// </summary>
        static unsafe List<BlobIndex> FillBlobIndexForSmallFilesWithMissingRevisionData(
            List<LostSmallFileBlobInfo> lostBlobInfos,
            List<RevisionRow> filteredFileRevisionsWithMissingData)
        {
            List<BlobIndex> blobIndexesToAdd = new List<BlobIndex>();

            foreach (LostSmallFileBlobInfo lostFileBlobInfo in lostBlobInfos)
            {
                for (int i = 0; i < filteredFileRevisionsWithMissingData.Count; ++i)
                {
                    RevisionRow filteredFileRevisionWithMissingData =
                        filteredFileRevisionsWithMissingData[i];

                    // Size is compared first as a cheap filter before the byte-by-byte hash
                    // comparison.
                    if (filteredFileRevisionWithMissingData.Size ==
                        lostFileBlobInfo.Size)
                    {
                        if (IsSameHash(lostFileBlobInfo.Hash,
                            filteredFileRevisionWithMissingData.Hash))
                        {
                            BlobIndex blobToAdd = new BlobIndex();
                            blobToAdd.ObjectId = filteredFileRevisionWithMissingData.Id;
                            blobToAdd.Offset = lostFileBlobInfo.Offset;
                            blobToAdd.Segment = 0;
                            blobToAdd.Type = 0;
                            blobIndexesToAdd.Add(blobToAdd);

                            // Removing at i while indexing works because the inner loop breaks
                            // right after, so no element is skipped.
                            filteredFileRevisionsWithMissingData.RemoveAt(i);

                            break;

                        }
                    }
                }
            }

            return blobIndexesToAdd;
        }

        /// <summary>
        /// Works like the small-file match, but a matched run yields one entry per segment.
        /// Segments are numbered 0, 1, 2... in the order they were found in the data, and each
        /// entry points at that segment's data offset.
        /// </summary>
        static unsafe List<BlobIndex>
            FillBlobIndexForBigFilesWithMissingRevisionData(
            List<LostBigFileBlobInfo> lostBlobInfos,
            List<RevisionRow> filteredFileRevisionsWithMissingData)
        {
            List<BlobIndex> blobIndexesToAdd = new List<BlobIndex>();

            foreach (LostBigFileBlobInfo lostFileBlobInfo in lostBlobInfos)
            {
                for (int i = 0; i < filteredFileRevisionsWithMissingData.Count; ++i)
                {
                    RevisionRow filteredFileRevisionWithMissingData =
                        filteredFileRevisionsWithMissingData[i];

                    if (filteredFileRevisionWithMissingData.Size ==
                        lostFileBlobInfo.Size)
                    {
                        if (IsSameHash(lostFileBlobInfo.Hash,
                            filteredFileRevisionWithMissingData.Hash))
                        {
                            // Example: a run found at data offsets 500, 900 and 1400 gives three
                            // entries for the revision, with segments 0, 1 and 2 at those offsets.
                            for (int j = 0; j < lostFileBlobInfo.SegmentOffsets.Count;
                                ++j)
                            {
                                BlobIndex blobToAdd = new BlobIndex();
                                blobToAdd.ObjectId =
                                    filteredFileRevisionWithMissingData.Id;
                                blobToAdd.Offset = lostFileBlobInfo.SegmentOffsets[j];
                                blobToAdd.Segment = j;
                                blobToAdd.Type = 0;
                                blobIndexesToAdd.Add(blobToAdd);
                            }

                            filteredFileRevisionsWithMissingData.RemoveAt(i);

                            break;
                        }
                    }
                }
            }

            return blobIndexesToAdd;
        }

        /// <summary>
        /// Deletes in place through the edit pointer by writing -1 over the first 4 bytes of each
        /// entry. A misaligned or out-of-range offset is reported and skipped instead of stopping
        /// the batch.
        /// </summary>
        static unsafe void DeleteIndexEntries(
            string indexFilePath, List<long> indexOffsets)
        {
            IMemoryMappedStorageFile blobIndexFile =
                MemoryMappedStorageFile.Build(
                     indexFilePath,
                     BLOB_INDEX_FILE_FORMAT_VERSION,
                     BLOB_INDEX_ENTRY_SIZE,
                     JetMode.Standard,
                     null,
                     null,
                     SilentActiveAlertTopic.Instance);

            try
            {
                long blobIndexFileSize = 0;
                byte* blobIndexFileBuffer =
                    blobIndexFile.AcquireEditPointer(out blobIndexFileSize);

                try
                {
                    foreach (long indexOffset in indexOffsets)
                    {
                        // Alignment check: (offset - 10) must be a multiple of 21, so 31 passes
                        // and 30 is rejected.
                        if ((indexOffset - BLOB_INDEX_HEADER_SIZE)
                            % BLOB_INDEX_ENTRY_SIZE != 0)
                        {
                            Console.WriteLine(
                                "The index offset {0} is not a valid",
                                indexOffset);
                            continue;
                        }

                        // Only the 4 bytes being written need to lie inside the file.
                        if (indexOffset + sizeof(int) > blobIndexFileSize)
                        {
                            Console.WriteLine(
                                "The index offset {0} is outside the file",
                                indexOffset);
                            continue;
                        }

                        int* indexPos = (int*)(blobIndexFileBuffer + indexOffset);
                        *(indexPos) = -1;

                        Console.WriteLine("Deleted index entry at "
                            + indexOffset);
                    }
                }
                finally
                {
                    // In every method here, the pointer is released in the inner finally and the
                    // file is closed in the outer one, on both success and failure.
                    blobIndexFile.ReleaseEditPointer();
                }
            }
            finally
            {
                blobIndexFile.Close();
            }
        }

        /// <summary>
        /// Copies the new entries as BlobIndex structs into consecutive slots starting at
        /// startOffset. The file size is not checked here; RestoreIndexEntries checks beforehand
        /// that the slots end at or before the next existing entry.
        /// </summary>
        static unsafe void WriteBlobIndexes(
            string repBasePath, long startOffset,
            List<BlobIndex> blobIndexesToAdd)
        {
            string indexFilePath = GetBlobIndexFilePath(repBasePath);

            IMemoryMappedStorageFile blobIndexFile =
                MemoryMappedStorageFile.Build(
                    indexFilePath,
                    BLOB_INDEX_FILE_FORMAT_VERSION,
                    BLOB_INDEX_ENTRY_SIZE,
                    JetMode.Standard,
                    null,
                    null,
                    SilentActiveAlertTopic.Instance);

            try
            {
                long blobIndexFileSize = 0;
                byte* blobIndexFileBuffer =
                    blobIndexFile.AcquireEditPointer(out blobIndexFileSize);

                try
                {
                    BlobIndex* blobIndexesPtr = (BlobIndex*)
                        (blobIndexFileBuffer + startOffset);

                    for (int i = 0; i < blobIndexesToAdd.Count; ++i)
                    {
                        blobIndexesPtr[i] = blobIndexesToAdd[i];
                    }
                }
                finally
                {
                    blobIndexFile.ReleaseEditPointer();
                }
            }
            finally
            {
                blobIndexFile.Close();
            }
        }

        /// <summary>
        /// Walks the blob data from the end of the previous indexed blob up to the data offset of
        /// the next one, moving into the following numbered data files as each ends. For each blob
        /// it can hash on its own, it returns the offset, size and MD5. Each record is a 16-bit
        /// compression method, a boolean flag and a 32-bit payload length, followed by the payload.
        /// </summary>
        static List<LostSmallFileBlobInfo> ReadSmallFilesLostBlobInfos(
            string repBasePath,
            BlobIndex previousIndex,
            BlobIndex nextIndex,
            long blobDataFileSize,
            FlexibleBufferPool bufferPool)
        {
            uint blobFileNumber = GetFileNumber(
                previousIndex.Offset, blobDataFileSize);

            LockedStorageFile blobFile = LockedStorageFile.Build(
                GetBlobFilePath(repBasePath, blobFileNumber), 1,
                SilentActiveAlertTopic.Instance);

            byte[] compressedBytesBuffer = null;
            byte[] uncompressedBytesBuffer = null;

            using (MD5CryptoServiceProvider md5Hash = new MD5CryptoServiceProvider())
            {
                long blobFileLength = 0;
                PlasticBinaryReader blobFileReader =
                    blobFile.AcquireBinaryReader(out blobFileLength);

                try
                {
                    compressedBytesBuffer = bufferPool.TakeBuffer(
                        COMPRESSED_BUFFER_SIZE, 0);
                    uncompressedBytesBuffer = bufferPool.TakeBuffer(
                        UNCOMPRESSED_BUFFER_SIZE, 0);

                    // Skips the previous blob's header and payload, so the scan begins at the
                    // first blob after the last still-indexed one.
                    blobFileReader.Seek(
                        GetFileOffset(previousIndex.Offset, blobDataFileSize),
                        SeekOrigin.Begin);

                    // present previous index info data
                    blobFileReader.ReadInt16();
                    blobFileReader.ReadBoolean();
                    int previousSizeToRead = blobFileReader.ReadInt32();
                    blobFileReader.Seek(previousSizeToRead, SeekOrigin.Current);

                    // currentOffset is the global offset where the current data file begins, so
                    // currentOffset + Position is the global offset compared with
                    // nextIndex.Offset.
                    long currentOffset = blobFileNumber * blobDataFileSize;

                    List<LostSmallFileBlobInfo> lostBlobInfos =
                        new List<LostSmallFileBlobInfo>();

                    while (currentOffset + blobFileReader.Position <
                          nextIndex.Offset)
                    {
                        // At the end of a data file, the scan opens the next number (for example
                        // from blobs.dat to blobs.1.dat) and rebases currentOffset.
                        if (blobFileReader.Position >= blobFileLength)
                        {
                            blobFileReader.Close();

                            ++blobFileNumber;

                            blobFile = LockedStorageFile.Build(
                                GetBlobFilePath(repBasePath, blobFileNumber), 1,
                                SilentActiveAlertTopic.Instance);

                            blobFileReader = blobFile.AcquireBinaryReader(
                                out blobFileLength);

                            currentOffset = blobFileNumber * blobDataFileSize;
                        }

                        // Taken before the header is read, because an index entry must point at
                        // the start of the record.
                        long currentBlobOffset = currentOffset +
                            blobFileReader.Position;

                        // present blob info
                        EnumCompressionType compressionMethod =
                            (EnumCompressionType)blobFileReader.ReadInt16();

                        bool isStoredCompressed = blobFileReader.ReadBoolean();
                        int sizeToRead = blobFileReader.ReadInt32();

                        // Only blobs whose flag is set and whose method value is 0 or 2 are
                        // hashed, because (method & ~2) != 0 rejects every other value. For any
                        // other blob the payload is skipped.
                        if (!isStoredCompressed ||
                            ((short)compressionMethod & ~2) != 0)
                        {
                            blobFileReader.Seek(sizeToRead, SeekOrigin.Current);
                            continue;
                        }

                        blobFileReader.Read(compressedBytesBuffer, 0, sizeToRead);

                        // For a blob stored without compression, the size and hash are of the
                        // bytes as read.
                        if (compressionMethod ==
                            EnumCompressionType.COMPRESSION_NONE)
                        {
                            lostBlobInfos.Add(new LostSmallFileBlobInfo(
                                currentBlobOffset, sizeToRead,
                                GetHash(compressedBytesBuffer,
                                    sizeToRead, md5Hash)));

                            continue;
                        }

                        // Otherwise the size and hash describe the decompressed content.
                        int uncompressedSize = Compression.Uncompress(
                            compressionMethod, compressedBytesBuffer,
                            sizeToRead, uncompressedBytesBuffer);

                        lostBlobInfos.Add(new LostSmallFileBlobInfo(
                            currentBlobOffset, uncompressedSize,
                            GetHash(uncompressedBytesBuffer,
                            uncompressedSize, md5Hash)));
                    }

                    return lostBlobInfos;
                }
                finally
                {
                    // Releases the reader that is current at exit; both buffers go back to the
                    // pool even when reading fails.
                    blobFile.ReleaseReader(blobFileReader);

                    if (compressedBytesBuffer != null)
                        bufferPool.ReturnBuffer(compressedBytesBuffer);

                    if (uncompressedBytesBuffer != null)
                        bufferPool.ReturnBuffer(uncompressedBytesBuffer);
                }
            }
        }

        /// <summary>
        /// Makes the same walk as the small-file scan but groups blobs into runs. A run starts at a
        /// blob whose flag is false and ends at the first blob whose flag is true. Each run yields
        /// its segment offsets, its total content size and one MD5 over all its content. Blobs
        /// already matched as small files are skipped without ending a run.
        /// </summary>
        static List<LostBigFileBlobInfo> ReadPossibleBigFilesLostBlobInfos(
            string repBasePath,
            BlobIndex previousIndex,
            BlobIndex nextIndex,
            HashSet<long> lostBlobOffsetsUsedBySmallFiles,
            long blobDataFileSize,
            FlexibleBufferPool bufferPool)
        {
            uint blobFileNumber = GetFileNumber(
                previousIndex.Offset, blobDataFileSize);

            LockedStorageFile blobFile = LockedStorageFile.Build(
                GetBlobFilePath(repBasePath, blobFileNumber), 1,
                SilentActiveAlertTopic.Instance);

            byte[] compressedBytesBuffer = null;
            byte[] uncompressedBytesBuffer = null;

            MD5CryptoServiceProvider md5Hash = null;

            long blobFileLength = 0;
            PlasticBinaryReader blobFileReader =
                blobFile.AcquireBinaryReader(out blobFileLength);

            try
            {
                compressedBytesBuffer = bufferPool.TakeBuffer(
                    COMPRESSED_BUFFER_SIZE, 0);
                uncompressedBytesBuffer = bufferPool.TakeBuffer(
                    UNCOMPRESSED_BUFFER_SIZE, 0);

                blobFileReader.Seek(
                    GetFileOffset(previousIndex.Offset, blobDataFileSize),
                    SeekOrigin.Begin);

                // present previous index info data
                blobFileReader.ReadInt16();
                blobFileReader.ReadBoolean();
                int previousSizeToRead = blobFileReader.ReadInt32();
                blobFileReader.Seek(previousSizeToRead, SeekOrigin.Current);

                // As in the small-file scan, this is the global offset where the current data file
                // begins.
                long currentOffset = blobFileNumber * blobDataFileSize;

                List<long> segmentOffsets = new List<long>();

                long totalSize = 0;

                List<LostBigFileBlobInfo> lostBlobInfos =
                    new List<LostBigFileBlobInfo>();

                while (currentOffset + blobFileReader.Position <
                      nextIndex.Offset)
                {
                    if (blobFileReader.Position >= blobFileLength)
                    {
                        blobFileReader.Close();

                        ++blobFileNumber;

                        blobFile = LockedStorageFile.Build(
                            GetBlobFilePath(repBasePath, blobFileNumber), 1,
                            SilentActiveAlertTopic.Instance);

                        blobFileReader = blobFile.AcquireBinaryReader(
                            out blobFileLength);

                        currentOffset = blobFileNumber * blobDataFileSize;
                    }

                    long currentBlobOffset = currentOffset + blobFileReader.Position;

                    // present blob info
                    EnumCompressionType compressionMethod =
                        (EnumCompressionType)blobFileReader.ReadInt16();

                    bool isLastSegment = blobFileReader.ReadBoolean();
                    int sizeToRead = blobFileReader.ReadInt32();

                    // Already indexed by the small-file pass, so the blob is skipped whether or
                    // not a run is open.
                    if (lostBlobOffsetsUsedBySmallFiles.Contains(
                        currentBlobOffset))
                    {
                        blobFileReader.Seek(sizeToRead, SeekOrigin.Current);
                        continue;
                    }

                    // When no run is open, a blob with the flag set cannot start one and is
                    // skipped. Any other blob opens a new run with fresh offsets, size and hasher.
                    if (md5Hash == null)
                    {
                        if (isLastSegment)
                        {
                            blobFileReader.Seek(sizeToRead, SeekOrigin.Current);
                            continue;
                        }

                        // A new list for each run, so every finished info keeps its own segment
                        // offsets.
                        segmentOffsets = new List<long>();
                        totalSize = 0;
                        md5Hash = new MD5CryptoServiceProvider();
                    }

                    segmentOffsets.Add(currentBlobOffset);

                    blobFileReader.Read(
                        compressedBytesBuffer, 0, sizeToRead);

                    if (compressionMethod ==
                        EnumCompressionType.COMPRESSION_NONE)
                    {
                        totalSize += sizeToRead;

                        // The hasher is fed incrementally, so the final hash covers the content of
                        // all segments joined in scan order.
                        md5Hash.TransformBlock(
                            compressedBytesBuffer, 0,
                            sizeToRead, null, 0);
                    }
                    else
                    {
                        int uncompressedSize = Compression.Uncompress(
                            compressionMethod, compressedBytesBuffer,
                            sizeToRead, uncompressedBytesBuffer);

                        totalSize += uncompressedSize;

                        md5Hash.TransformBlock(
                            uncompressedBytesBuffer, 0,
                            uncompressedSize, null, 0);
                    }

                    if (isLastSegment)
                    {
                        // A zero-length TransformFinalBlock only finalizes the hash; Hash can be
                        // read after it.
                        md5Hash.TransformFinalBlock(compressedBytesBuffer, 0, 0);

                        lostBlobInfos.Add(new LostBigFileBlobInfo(
                            segmentOffsets, totalSize, md5Hash.Hash));

                        // Setting the hasher to null marks that no run is open for the next blob.
                        md5Hash.Dispose();
                        md5Hash = null;
                    }
                }

                return lostBlobInfos;
            }
            finally
            {
                blobFile.ReleaseReader(blobFileReader);

                if (compressedBytesBuffer != null)
                    bufferPool.ReturnBuffer(compressedBytesBuffer);

                if (uncompressedBytesBuffer != null)
                    bufferPool.ReturnBuffer(uncompressedBytesBuffer);

                // A run still open when the scan stops is dropped, and its hasher is disposed
                // here.
                if (md5Hash != null)
                    md5Hash.Dispose();
            }
        }

        /// <summary>
        /// One-shot MD5 of the first size bytes. The caller reuses one hasher for every blob.
        /// </summary>
        static byte[] GetHash(byte[] data,
            int size,
            MD5CryptoServiceProvider md5Hash)
        {
            return md5Hash.ComputeHash(
                data, 0, size);
        }

        /// <summary>
        /// Both bounds are inclusive: with min 10 and max 20, changesets 10 and 20 are kept and 21
        /// is dropped. A negative changeset id is kept regardless of the range.
        /// </summary>
        static List<RevisionRow> FilterByChangesetRange(
            List<RevisionRow> fileRevisionsWithMissingData,
            int minMissingCsetToHandle,
            int maxMissingCsetToHandle)
        {
            List<RevisionRow> result = new List<RevisionRow>();

            foreach (RevisionRow revisionWithMissingData in fileRevisionsWithMissingData)
            {
                //not placed yet but still valid as a revision
                if (revisionWithMissingData.ChangesetId < 0)
                {
                    result.Add(revisionWithMissingData);
                    continue;
                }

                if (revisionWithMissingData.ChangesetId >= minMissingCsetToHandle 
                    && revisionWithMissingData.ChangesetId <=
                    maxMissingCsetToHandle)
                {
                    result.Add(revisionWithMissingData);
                }
            }

             return result;
        }

        /// <summary>
        /// Each stage narrows the entries passed on and appends the offsets of bad entries to one
        /// shared list: field validation, then duplicate detection, then data-file checks. The
        /// returned list is what DeleteWrongIndexEntries deletes.
        /// </summary>
        static List<long> CheckIntegrityOfRepository(
            string repBasePath,
            long blobDataFileSize
        )
        {
            Console.WriteLine("Analyzing repository '{0}'...", repBasePath);

            if (blobDataFileSize == -1)
                blobDataFileSize = DEFAULT_BLOB_FILE_MAX_SIZE;

            List<RowWithOffset<BlobIndex>> blobIndexes = ReadBlobIndexFile(repBasePath);

            List<long> wrongIndexOffsets = new List<long>();

            // The next repository object id is the upper bound for a valid ObjectId.
            int nextObjId = ReadNextRepositoryObjectId(repBasePath);

            List<RowWithOffset<BlobIndex>> checkedBlobIndexes =
                CheckBlobIndexEntries(blobIndexes, nextObjId, wrongIndexOffsets);

            HashSet<int> indexedRevIds =
                Revision.LoadIndexedRevisionIds(repBasePath);

            List<RowWithOffset<BlobIndex>> checkedBlobIndexesWithDuplicatedObjects =
                CheckDuplicatedObjectEntries(checkedBlobIndexes,
                    indexedRevIds, wrongIndexOffsets);

            Dictionary<uint, List<RowWithOffset<BlobIndex>>> perFileEntries =
                GroupByFileNumber(
                    checkedBlobIndexesWithDuplicatedObjects, blobDataFileSize);

            // Files are checked in ascending number, so the report runs from blobs.dat upward.
            List<uint> blobFileNumbers = new List<uint>(perFileEntries.Keys);
            blobFileNumbers.Sort();

            foreach (uint fileNumber in blobFileNumbers)
            {
                CheckBlobDataForFile(repBasePath,
                    blobDataFileSize,
                    fileNumber, perFileEntries[fileNumber],
                    wrongIndexOffsets);
            }

            // The total is measured against all live entries read, including those dropped as
            // duplicates.
            Console.WriteLine($"Total wrong index entries for '{GetBlobIndexFilePath(repBasePath)}':"
                + $" {wrongIndexOffsets.Count} entries of {blobIndexes.Count}");

            return wrongIndexOffsets;
        }

        /// <summary>
        /// Reads every slot after the header through a read pointer and returns the live ones with
        /// their byte offset in the index. That byte offset is the value the reports print and the
        /// delete path expects.
        /// </summary>
        static unsafe List<RowWithOffset<BlobIndex>> ReadBlobIndexFile(
            string repBasePath)
        {
            string indexFilePath = GetBlobIndexFilePath(repBasePath);

            // The datalayer writes the index with the repository's first blob.
            if (!File.Exists(indexFilePath))
                return new List<RowWithOffset<BlobIndex>>();

            IMemoryMappedStorageFile blobIndexFile =
                MemoryMappedStorageFile.Build(
                     indexFilePath,
                     BLOB_INDEX_FILE_FORMAT_VERSION,
                     BLOB_INDEX_ENTRY_SIZE,
                     JetMode.Standard,
                     null,
                     null,
                     SilentActiveAlertTopic.Instance);

            try
            {
                long blobIndexFileSize = 0;
                byte* blobIndexFileBuffer =
                    blobIndexFile.AcquireReadPointer(out blobIndexFileSize);

                try
                {
                    List<RowWithOffset<BlobIndex>> blobIndexes =
                        new List<RowWithOffset<BlobIndex>>();

                    for (long i = BLOB_INDEX_HEADER_SIZE;
                              i < blobIndexFileSize;
                              i += BLOB_INDEX_ENTRY_SIZE)
                    {
                        RowWithOffset<BlobIndex> rowWithOffset =
                            new RowWithOffset<BlobIndex>();

                        rowWithOffset.Row =  *((BlobIndex*)(blobIndexFileBuffer + i));

                        // Deleted entries are not returned, so they are never reported again.
                        if (rowWithOffset.Row.ObjectId == -1)
                            continue; //blob index already deleted

                        rowWithOffset.Offset = i;
                        blobIndexes.Add(rowWithOffset);
                    }

                    return blobIndexes;
                }
                finally
                {
                    blobIndexFile.ReleaseReadPointer();
                }
            }
            finally
            {
                blobIndexFile.Close();
            }
        }

        /// <summary>
        /// Reads one entry at a caller-given byte offset, used as given. The offset must be an
        /// entry offset inside the index file.
        /// </summary>
        static unsafe BlobIndex ReadBlobIndex(string repBasePath, long indexOffset)
        {
            string indexFilePath = GetBlobIndexFilePath(repBasePath);

            IMemoryMappedStorageFile blobIndexFile =
                MemoryMappedStorageFile.Build(
                     indexFilePath,
                     BLOB_INDEX_FILE_FORMAT_VERSION,
                     BLOB_INDEX_ENTRY_SIZE,
                     JetMode.Standard,
                     null,
                     null,
                     SilentActiveAlertTopic.Instance);

            try
            {
                long blobIndexFileSize = 0;
                byte* blobIndexFileBuffer =
                    blobIndexFile.AcquireReadPointer(out blobIndexFileSize);

                try
                {
                    BlobIndex blobIndex =
                        *((BlobIndex*)(blobIndexFileBuffer + indexOffset));

                    return blobIndex;
                }
                finally
                {
                    blobIndexFile.ReleaseReadPointer();
                }
            }
            finally
            {
                blobIndexFile.Close();
            }
        }

        /// <summary>
        /// Reads the first 32-bit value of object.id in the repository root. The caller uses it as
        /// the largest valid object id.
        /// </summary>
        static int ReadNextRepositoryObjectId(string repBasePath)
        {
            string objectIdFilePath = Path.Combine(repBasePath, "object.id");
            LockedStorageFile lockedObjectIdFile = LockedStorageFile.Build(
                objectIdFilePath, OBJECT_ID_FILE_FORMAT_VERSION,
                SilentActiveAlertTopic.Instance);

            long objectIdFileLength = 0;
            PlasticBinaryReader objectIdFileReader =
                lockedObjectIdFile.AcquireBinaryReader(out objectIdFileLength);

            try
            {
                // read the 32 bit repository object id
                return objectIdFileReader.ReadInt32();
            }
            finally
            {
                lockedObjectIdFile.ReleaseReader(objectIdFileReader);
            }
        }

        /// <summary>
        /// Splits the entries: valid ones go on in their original order, while invalid ones have
        /// their index offset recorded and their fields printed.
        /// </summary>
        static List<RowWithOffset<BlobIndex>> CheckBlobIndexEntries(
            List<RowWithOffset<BlobIndex>> entries,
            int maxObjId,
            List<long> wrongIndexOffsets)
        {
            List<RowWithOffset<BlobIndex>> result =
                new List<RowWithOffset<BlobIndex>>(entries.Count);

            foreach (RowWithOffset<BlobIndex> entry in entries)
            {
                if (IsValidEntry(entry, maxObjId))
                {
                    result.Add(entry);
                    continue;
                }

                wrongIndexOffsets.Add(entry.Offset);
                Console.WriteLine(
                    "Wrong index entry at {0} - Id:{1} Segment:{2} Type:{3} DataOffset:{4}",
                    entry.Offset, entry.Row.ObjectId, entry.Row.Segment,
                    entry.Row.Type, entry.Row.Offset);
            }

            return result;
        }

        /// <summary>
        /// Valid means an object id from -1 up to the next repository object id inclusive, a
        /// non-negative segment, a positive data offset or the -1 generated marker, and a type of
        /// 0, 1 or 2.
        /// </summary>
        static bool IsValidEntry(RowWithOffset<BlobIndex> entry, int maxObjId)
        {
            // Example with maxObjId 500: ObjectId 500 passes and 501 fails; a data offset of 0
            // fails, -1 passes as the generated marker and -2 fails.
            if (entry.Row.ObjectId < -1 || entry.Row.ObjectId > maxObjId)
                return false;

            if (entry.Row.Segment < 0)
                return false;

            if (entry.Row.Offset <= 0 && entry.Row.Offset != BLOB_GENERATED_INDEX_OFFSET)
                return false;

            return entry.Row.Type == 0
                || entry.Row.Type == 1
                || entry.Row.Type == 2;
        }

        /// <summary>
        /// Entries are keyed by ObjectId and Segment. A repeat counts as a duplicate only when its
        /// object id is in indexedRevIds; then the entry seen first is recorded as wrong and stays
        /// in the dictionary, so the later entry is not passed on. A repeat of any other id
        /// replaces the earlier entry, which is then dropped without being reported.
        /// </summary>
        static List<RowWithOffset<BlobIndex>> CheckDuplicatedObjectEntries(
            List<RowWithOffset<BlobIndex>> entries, HashSet<int> indexedRevIds,
            List<long> wrongIndexOffsets)
        {
            Dictionary<RowWithOffset<BlobIndex>, RowWithOffset<BlobIndex>> binEntries =
                new Dictionary<RowWithOffset<BlobIndex>, RowWithOffset<BlobIndex>>(
                    entries.Count, new SameObjectEqualityComparer());

            foreach (RowWithOffset<BlobIndex> entry in entries)
            {
                RowWithOffset<BlobIndex> duplicatedEntry;
                if (binEntries.TryGetValue(entry, out duplicatedEntry) &&
                    indexedRevIds.Contains(entry.Row.ObjectId))
                {
                    wrongIndexOffsets.Add(duplicatedEntry.Offset);
                    Console.WriteLine(
                        "Duplicated index entry for revision:{0} and segment:{1}"
                        + " at possitions 1:{2} & 2:{3}. Type 1:{4} 2:{5}."
                        + " Blob data Offset 1:{6} 2:{7}", entry.Row.ObjectId,
                        entry.Row.Segment,
                        duplicatedEntry.Offset, entry.Offset,
                        duplicatedEntry.Row.Type, entry.Row.Type,
                        duplicatedEntry.Row.Offset, entry.Row.Offset);
                }
                else
                {
                    binEntries[entry] = entry;
                }
            }

            // Order follows dictionary enumeration, not index order; the later grouping by file
            // does not depend on it.
            return new List<RowWithOffset<BlobIndex>>(binEntries.Values);
        }

        /// <summary>
        /// Two entries are equal when ObjectId and Segment both match; Type, data offset and index
        /// offset are ignored.
        /// </summary>
        class SameObjectEqualityComparer :
            IEqualityComparer<RowWithOffset<BlobIndex>>
        {
            bool IEqualityComparer<RowWithOffset<BlobIndex>>.Equals(
                RowWithOffset<BlobIndex> x,
                RowWithOffset<BlobIndex> y)
            {
                if (x.Row.ObjectId != y.Row.ObjectId)
                    return false;

                return x.Row.Segment == y.Row.Segment;
            }

            int IEqualityComparer<RowWithOffset<BlobIndex>>.GetHashCode(
                RowWithOffset<BlobIndex> obj)
            {
                // Mixes both key fields as 33 × the ObjectId hash XOR the Segment hash, so equal
                // pairs always hash alike.
                return 33 * obj.Row.ObjectId.GetHashCode() ^
                    obj.Row.Segment.GetHashCode();
            }
        }

        /// <summary>
        /// For each entry, checks that its in-file offset lies before the end of the file and that
        /// the payload length in its header does not run past the end. The payload itself is not
        /// read or hashed. A missing file marks all of its entries wrong.
        /// </summary>
        static void CheckBlobDataForFile(
            string repBasePath, long blobDataFileSize,
            uint fileNumber, List<RowWithOffset<BlobIndex>> entries,
            List<long> wrongIndexOffsets)
        {
            string blobFilePath = GetBlobFilePath(repBasePath, fileNumber);

            if (!File.Exists(blobFilePath))
            {
                Console.WriteLine(
                    "Missing blob file {0} with {1} blobs...",
                    blobFilePath, entries.Count);

                foreach (RowWithOffset<BlobIndex> entry in entries)
                {
                    wrongIndexOffsets.Add(entry.Offset);
                    Console.WriteLine(
                        "Index entry at {0} - Missing blob for object:{1} segment:{2}"
                        + " type:{3} offset:{4}",
                        entry.Offset, entry.Row.ObjectId, entry.Row.Segment,
                        entry.Row.Type, entry.Row.Offset);
                }
                return;
            }

            Console.WriteLine(
                "Checking blob file {0} with {1} blobs...",
                blobFilePath, entries.Count);

            LockedStorageFile blobFile = LockedStorageFile.Build(
                blobFilePath, BLOB_FILE_FORMAT_VERSION,
                SilentActiveAlertTopic.Instance);

            long blobFileLength = 0;
            PlasticBinaryReader blobFileReader =
                blobFile.AcquireBinaryReader(out blobFileLength);

            try
            {
                foreach (RowWithOffset<BlobIndex> entry in entries)
                {
                    // Example with the default size: data offset 4294967396 is byte 100 of this
                    // file.
                    long offset = GetFileOffset(entry.Row.Offset, blobDataFileSize);

                    if (offset >= blobFileLength)
                    {
                        wrongIndexOffsets.Add(entry.Offset);
                        Console.WriteLine(
                            "Index entry at {0} - Missing blob for object:{1}"
                            + " segment:{2} type:{3} offset:{4}",
                            entry.Offset, entry.Row.ObjectId, entry.Row.Segment,
                            entry.Row.Type, entry.Row.Offset);
                        continue;
                    }

                    blobFileReader.Seek(offset, SeekOrigin.Begin);

                    // header
                    blobFileReader.ReadInt16();
                    blobFileReader.ReadBoolean();
                    // file blob size
                    int sizeToRead = blobFileReader.ReadInt32();

                    // Position is now just past the header, so this sum is where the payload would
                    // end.
                    if (blobFileReader.Position + sizeToRead > blobFileLength)
                    {
                        wrongIndexOffsets.Add(entry.Offset);
                        Console.WriteLine(
                            "Index entry at {0} - Missing data for object:{1} segment:{2}"
                            + " type:{3} offset:{4}",
                            entry.Offset, entry.Row.ObjectId, entry.Row.Segment,
                            entry.Row.Type, entry.Row.Offset);
                        continue;
                    }
                }
            }
            finally
            {
                blobFile.ReleaseReader(blobFileReader);
            }
        }

        /// <summary>
        /// Buckets entries by the data file that holds them. Entries with the generated marker have
        /// no data and are left out.
        /// </summary>
        static Dictionary<uint, List<RowWithOffset<BlobIndex>>>
            GroupByFileNumber(
            List<RowWithOffset<BlobIndex>> indexEntries,
            long fileSize
            )
        {
            Dictionary<uint, List<RowWithOffset<BlobIndex>>> result =
                new Dictionary<uint, List<RowWithOffset<BlobIndex>>>();

            foreach (RowWithOffset<BlobIndex> entry  in indexEntries)
            {
                if (entry.Row.Offset == BLOB_GENERATED_INDEX_OFFSET)
                    continue;

                uint fileNumber = GetFileNumber(entry.Row.Offset, fileSize);
                List<RowWithOffset<BlobIndex>> fileEntries;

                if (!result.TryGetValue(fileNumber, out fileEntries))
                {
                    fileEntries = new List<RowWithOffset<BlobIndex>>();
                    result[fileNumber] = fileEntries;
                }

                fileEntries.Add(entry);
            }

            return result;
        }

        /// <summary>
        /// Integer division, so with the default size, offsets 0 through 4294967295 fall in file 0.
        /// </summary>
        static uint GetFileNumber(long dataOffset, long fileSize)
        {
            return (uint)(dataOffset / fileSize);
        }

        /// <summary>
        /// The remainder is the byte position inside the file picked by GetFileNumber.
        /// </summary>
        static long GetFileOffset(long dataOffset, long fileSize)
        {
            return dataOffset % fileSize;
        }

        static string GetBlobIndexFilePath(string repBasePath)
        {
            return Path.Combine(
                repBasePath, REP_BLOBS_DIRECTORY, BLOBS_INDEX_FILE_NAME);
        }

        /// <summary>
        /// File 0 keeps the plain name blobs.dat, and any other number n becomes blobs.n.dat, for
        /// example blobs.3.dat.
        /// </summary>
        static string GetBlobFilePath(string repBasePath, uint fileNumber)
        {
            string blobFileName = fileNumber == 0 ?
                    BLOBS_FILE_NAME :
                    BLOBS_FILE_NAME_BASE + fileNumber + BLOBS_FILENAME_SUFFIX;

            return Path.Combine(
                repBasePath, REP_BLOBS_DIRECTORY, blobFileName);
        }

        /// <summary>
        /// Compares blobHash.Length bytes (16 for MD5) starting at revHash, so the revision's hash
        /// must have at least that many bytes.
        /// </summary>
        static unsafe bool IsSameHash(byte[] blobHash, byte* revHash)
        {
            for (int i = 0; i < blobHash.Length; ++i)
            {
                if (*(revHash + i) != blobHash[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// One blob that the scan could hash on its own: its global data offset, its content size
        /// and its MD5.
        /// </summary>
        struct LostSmallFileBlobInfo
        {
            internal readonly long Offset;
            internal readonly long Size;
            internal readonly byte[] Hash;

            internal LostSmallFileBlobInfo(
                long offset, int size, byte[] hash)
            {
                Offset = offset;
                Size = size;
                Hash = hash;
            }
        }

        /// <summary>
        /// One multi-segment run: its segment offsets in scan order, its total content size and the
        /// MD5 of the joined content.
        /// </summary>
        struct LostBigFileBlobInfo
        {
            internal readonly List<long> SegmentOffsets;
            internal readonly long Size;
            internal readonly byte[] Hash;

            internal LostBigFileBlobInfo(
                List<long> segmentOffsets, long size, byte[] hash)
            {
                SegmentOffsets = segmentOffsets;
                Size = size;
                Hash = hash;
            }
        }
    }
}
