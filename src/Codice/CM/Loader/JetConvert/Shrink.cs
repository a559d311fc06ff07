/*
 * Copies only the live blobs from a blob store directory into a new, empty directory, producing a
 * compacted index and data files. ToBackupDir validates both directories and collects the object
 * ids still alive under the parent directory. It keeps the index entries whose id is in that set,
 * groups them by source data file and passes them to BackupBlobs. BackupBlobs reuses one pooled 5
 * MB buffer for every read. For each source file, BackupFileDataBlobs reads every blob and appends
 * it through WriteData, which moves on to a new numbered file when the size limit would be passed.
 * WriteIndexes then appends entries that pair the original ids with the new offsets.
 * DestinationBlobs holds the destination files and must be initialized before any write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Codice.Utils.Buffers;
using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetConvert
{
    static class Shrink
    {
        internal static int ToBackupDir(
            string blobsSourceDir,
            string dstDir,
            long blobDataFileSize)
        {
            if (!Directory.Exists(blobsSourceDir) || Path.GetDirectoryName(blobsSourceDir).Equals("blobs"))
            {
                Console.WriteLine("{0} is not a valid jet 'blobs' directory to shrink.", blobsSourceDir);
                return 1;
            }

            if (!Directory.Exists(dstDir))
                Directory.CreateDirectory(dstDir);

            // Counted recursively, so any existing file, even one in a subdirectory, makes the
            // command refuse; new index and data files never mix with old ones.
            int totalDstBlobsFiles = Directory.GetFiles(dstDir, "*", SearchOption.AllDirectories).Length;
            if (totalDstBlobsFiles != 0)
            {
                Console.WriteLine("{0} is not empty. Please specify another empty or unexistent dir.",
                    dstDir);

                return 1;
            }

            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                // The value 21 here must stay in step with WriteIndexes, which multiplies the
                // entry count by 21, and with DestinationBlobs.Init.
                IMemoryMappedStorageFile blobsIdxFile = StandardPerfMemoryMappedFile.Build(
                    Path.GetFullPath(Path.Combine(blobsSourceDir, "blobs.idx")),
                    1,
                    21,
                    null,
                    SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                // Object ids are read from the directory that contains the blobs directory.
                string srcRepositoriesDir = Path.GetFullPath(Path.Combine(
                    blobsSourceDir, ".."));

                // Set of live object ids; an index entry whose id is absent is dropped below, and
                // that is what shrinks the store.
                HashSet<int> aliveObjids = ReadObjectIds.ReadAllExceptRevisions(srcRepositoriesDir);

                List<BlobIndex> blobIndexesData = BlobReader.ReadAll(blobsIdxFile);

                List<BlobIndex> filteredBlobs = new List<BlobIndex>();

                foreach (BlobIndex blobIndex in blobIndexesData)
                {
                    if (!aliveObjids.Contains(blobIndex.ObjectId))
                        continue;

                    filteredBlobs.Add(blobIndex);
                }

                Console.WriteLine("Saving {0} blobs from [{1}] dir to [{2}] dir...",
                    filteredBlobs.Count, blobsSourceDir, dstDir);

                // Each key is later passed to BuildBlobDataFile as a source file number, so every
                // group is read from a single source data file.
                Dictionary<uint, List<BlobIndex>> offsetsGroupedByFile =
                    BlobReader.GroupByFileNumber(filteredBlobs, blobDataFileSize);

                BackupBlobs(
                    blobDataFileSize,
                    blobsSourceDir,
                    dstDir,
                    offsetsGroupedByFile);

                sw.Stop();

                Console.WriteLine("Finished. {0:hh\\:mm\\:ss}", sw.Elapsed);

                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex.Message);
                return 1;
            }
        }

        static void BackupBlobs(
            long blobDataFileSize,
            string blobsSourceDir,
            string dstDir,
            Dictionary<uint, List<BlobIndex>> offsetsGroupedByFile)
        {
            // Init creates the destination index and data file 0; dstDir was checked to be empty,
            // so these files are new.
            DestinationBlobs dstBlobsInfo = new DestinationBlobs(dstDir);
            dstBlobsInfo.Init();

            // A single pooled buffer serves every blob read and is returned in finally even when a
            // copy fails.
            byte[] data = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                5 * 1024 * 1024);
            try
            {
                // The row is passed by ref through every call so that ReadBufferedBlob can refill
                // the same row for each blob.
                BlobRow blob = new BlobRow();
                blob.Data = data;

                foreach (KeyValuePair<uint, List<BlobIndex>> fileNumberAndOffsets in offsetsGroupedByFile)
                {
                    BackupFileDataBlobs(
                        blobDataFileSize,
                        BuildBlobDataFile(blobsSourceDir, fileNumberAndOffsets.Key),
                        fileNumberAndOffsets.Value,
                        dstBlobsInfo,
                        ref blob);
                }
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(data);
            }
        }

        static void BackupFileDataBlobs(
            long blobDataFileSize,
            LockedStorageFile blobDataSrcFile,
            List<BlobIndex> blobIndexes,
            DestinationBlobs dstBlobsInfo,
            ref BlobRow blob)
        {
            long currentWriterPositionCorrection;
            PlasticBinaryReader reader = blobDataSrcFile.AcquireBinaryReader(out currentWriterPositionCorrection);

            // New offsets are added in the same order as blobIndexes, so WriteIndexes can pair
            // entry i with offset i.
            List<long> dataOffsets = new List<long>(blobIndexes.Count);

            try
            {
                foreach (BlobIndex blobIndex in blobIndexes)
                {
                    // Stored offsets follow the layout WriteData produces (file number ×
                    // blobDataFileSize + position in the file); GetFileOffset maps one to a
                    // position inside this source file.
                    long srcFileBlobDataOffset = DatalayerFs.Serializers.BlobReader.GetFileOffset(blobIndex.Offset, blobDataFileSize);

                    DatalayerFs.Serializers.BlobReader.ReadBufferedBlob(reader, srcFileBlobDataOffset, ref blob);

                    WriteData(dstBlobsInfo, blobDataFileSize, blob, dataOffsets);
                }

                // Index entries for a group are appended only after all its blobs are written, so
                // a failure partway through a group writes none of that group's entries.
                WriteIndexes(
                    dstBlobsInfo.IndexFile,
                    blobIndexes,
                    dataOffsets);
            }
            finally
            {
                blobDataSrcFile.ReleaseReader(reader);
            }
        }

        static void WriteData(
            DestinationBlobs dstBlobsInfo,
            long blobDataFileSize,
            BlobRow blob,
            List<long> dataOffsets)
        {
            // Virtual base of the current file: with 100 MB files, file 2 starts at 200 MB.
            long virtualDataPosition = dstBlobsInfo.CurrentDataFileNumber * blobDataFileSize;

            PlasticBinaryWriter writer = dstBlobsInfo.CurrentDataFile.AcquireBinaryWriterForAppend();
            try
            {
                // Record header: a 2-byte compression value, a 1-byte last flag and a 4-byte
                // length, 7 bytes in all, followed by the data.
                int BLOB_DATA_HEADER_SIZE = 7;
                int dataSizeToWrite = BLOB_DATA_HEADER_SIZE + blob.Length;
                // Example: with a 1000-byte limit, a writer at position 990 and a 20-byte blob (27
                // bytes with header) exceed the limit, so the current file is committed and
                // writing moves on to the next file number.
                while (writer.Position + dataSizeToWrite > blobDataFileSize)
                {
                    // The writer is committed and nulled before switching files, so the catch
                    // below never rolls back a writer of the previous file.
                    dstBlobsInfo.CurrentDataFile.CommitForAppend(writer);
                    writer = null;

                    dstBlobsInfo.CurrentDataFile = BuildBlobDataFile(
                        dstBlobsInfo.DestinationDirPath,
                        ++dstBlobsInfo.CurrentDataFileNumber);

                    writer = dstBlobsInfo.CurrentDataFile.AcquireBinaryWriterForAppend();

                    virtualDataPosition = dstBlobsInfo.CurrentDataFileNumber * blobDataFileSize;
                }

                // Offset stored in the new index: the virtual base plus the position in the
                // current file.
                long dataOffset = virtualDataPosition + writer.Position;

                writer.WriteInt16(blob.Compression);
                writer.WriteBool(blob.IsLast);
                writer.WriteInt32(blob.Length);

                if (blob.Length > 0)
                    writer.WriteBytes(blob.Data, 0, blob.Length);

                // Each blob is committed on its own, and its offset is recorded only after the
                // commit succeeds, so dataOffsets never lists a rolled-back blob.
                dstBlobsInfo.CurrentDataFile.CommitForAppend(writer);

                dataOffsets.Add(dataOffset);
            }
            catch
            {
                // writer is null only between committing one file and acquiring the writer of the
                // next.
                if (writer != null)
                    dstBlobsInfo.CurrentDataFile.RollbackForAppend(writer);

                throw;
            }
        }

        static unsafe void WriteIndexes(
            IMemoryMappedStorageFile dstBlobsIdxFile,
            List<BlobIndex> originalIndexesData,
            List<long> dataOffsets)
        {
            // Space for the whole group is reserved at once: 100 entries × 21 = 2100 bytes.
            long appendMemSize = originalIndexesData.Count * 21;

            long appendingOffset;
            byte* ptrAppend = dstBlobsIdxFile.AcquireAppendPointer(appendMemSize, out appendingOffset);
            try
            {
                // Entries are written as BlobIndex structs straight into the mapped memory, one
                // after another.
                BlobIndex* pStartIndex = (BlobIndex*)((nint)ptrAppend + (nint)appendingOffset);

                BlobIndex currentBlobIndex = new BlobIndex();
                for (int i = 0; i < originalIndexesData.Count; i++)
                {
                    // Object id, segment and type are copied from the source entry; only the
                    // offset changes, to the blob's new location.
                    currentBlobIndex.ObjectId = originalIndexesData[i].ObjectId;
                    currentBlobIndex.Segment = originalIndexesData[i].Segment;
                    currentBlobIndex.Type = originalIndexesData[i].Type;
                    currentBlobIndex.Offset = dataOffsets[i];

                    *pStartIndex = currentBlobIndex;

                    pStartIndex++;
                }
            }
            catch
            {
                // On failure the pointer is released with size 0 instead of the full reservation,
                // so the partly written group isn't counted as appended.
                appendMemSize = 0;
                throw;
            }
            finally
            {
                dstBlobsIdxFile.ReleaseAppendPointer(appendMemSize);
            }
        }

        static LockedStorageFile BuildBlobDataFile(string baseBlobDir, uint numFile)
        {
            string blobDataFileName = GetBlobDataFileName(numFile);
            string blobDataPath = Path.Combine(baseBlobDir, blobDataFileName);
            return LockedStorageFile.Build(
                blobDataPath,
                1,
                SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);
        }

        /// <summary>
        /// Data file 0 is 'blobs.dat' and file n is 'blobs.n.dat', e.g. 'blobs.3.dat'; source and
        /// destination files use the same naming.
        /// </summary>
        static string GetBlobDataFileName(uint numFile)
        {
            if (numFile == 0)
                return "blobs.dat";

            return "blobs." + numFile + ".dat";
        }

        /// <summary>
        /// Mutable destination state shared by the copy steps: WriteData advances
        /// CurrentDataFileNumber and replaces CurrentDataFile whenever it moves on to a new file.
        /// </summary>
        class DestinationBlobs
        {
            internal string DestinationDirPath;
            internal IMemoryMappedStorageFile IndexFile;
            internal LockedStorageFile CurrentDataFile;
            internal uint CurrentDataFileNumber;

            internal DestinationBlobs(string destinationDirPath)
            {
                DestinationDirPath = destinationDirPath;
                CurrentDataFileNumber = 0;
            }

            internal void Init()
            {
                string blobIndexFilePath = GetBlobIndexFilePath(DestinationDirPath);

                // The index file and data file 0 are created on disk first, then opened for use.
                MemoryMappedStorageFile.Create(
                    blobIndexFilePath,
                    (short)1);

                IndexFile = StandardPerfMemoryMappedFile.Build(
                    blobIndexFilePath,
                    1,
                    21,
                    null,
                    SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                string blobDataFilePath = GetDstDataFilePath(
                    DestinationDirPath, CurrentDataFileNumber);

                LockedStorageFile.Create(blobDataFilePath, 1);

                CurrentDataFile = BuildBlobDataFile(DestinationDirPath, CurrentDataFileNumber);
            }

            static string GetBlobIndexFilePath(string blobsDirPath)
            {
                return Path.GetFullPath(Path.Combine(
                    blobsDirPath,
                    "blobs.idx"));
            }

            static string GetDstDataFilePath(
                string dstDir,
                uint dstDataFileNum)
            {
                return Path.GetFullPath(Path.Combine(
                    dstDir,
                    GetBlobDataFileName(dstDataFileNum)));
            }
        }
    }
}
