/*
 * Checks memory-mapped data files in two shapes: flat arrays of fixed-size records, and blocks of
 * counted records. Each check maps the file for reading and walks the records after the header.
 * For every strings file, it collects pairs of a field position and the string offset held there.
 * Only after the read pointer is released does VerifyStrings open each strings file and hand it
 * those offsets. Problems are reported to the progress object, and a check returns false when it
 * found any.
 */
using System;
using System.Collections.Generic;

namespace DatalayerFs
{
    internal partial class VerifyJetFileIntegrity
    {
        static partial class Checks
        {
            /// <summary>
            /// Verifies a file of fixed-size records: the data after the header must be a whole
            /// number of records, no record may be all zeroes, and every string offset a record
            /// holds must point at a readable string. A missing file passes.
            /// </summary>
            internal static unsafe bool CheckMemoryMappedFileIntegrity(
                MemoryMappedFileInfo file, IVerifyJetIntegrityProgress progress)
            {
                IMemoryMappedStorageFile storageFile = file.TryGetFile();

                //Optional file
                if (storageFile == null)
                    return true;

                // Zeroed rows clear this flag but do not stop the scan, so every zeroed row gets
                // reported.
                bool isOk = true;
                List<(long, long)>[] stringOffsets = BuildStringOffsetLists(file);

                try
                {
                    long length;
                    byte* pointer = storageFile.AcquireReadPointer(out length);

                    try
                    {
                        // These are the bytes after the header, and they must form whole rows. For
                        // example, 160 bytes of 52-byte rows leaves 4 over and fails.
                        long dataLength = length - MemoryMappedStorageFile.DataOffset;

                        if (dataLength % file.StructSize != 0)
                        {
                            progress.NotifyMemoryMappedFileError(file.FilePath, string.Format(
                                "The data length {0} is not a multiple of the row size {1}.",
                                dataLength, file.StructSize));
                            return false;
                        }

                        // Row starts run DataOffset, DataOffset + StructSize and so on; the check
                        // above makes the last row end exactly at length.
                        for (long offset = MemoryMappedStorageFile.DataOffset;
                             offset < length;
                             offset += file.StructSize)
                        {
                            byte* row = pointer + offset;

                            // An all-zero row is reported by its byte offset, and its strings are
                            // not collected.
                            if (IsZeroed(row, file.StructSize))
                            {
                                isOk = false;
                                progress.NotifyMemoryMappedZeroedStruct(file.FilePath, offset);
                                continue;
                            }

                            AddStringOffsets(file, row, offset, stringOffsets);
                        }
                    }
                    finally
                    {
                        // Runs on every exit from the try, including the early return above, so
                        // the mapping is released before any string check.
                        storageFile.ReleaseReadPointer();
                    }
                }
                catch (Exception e)
                {
                    // Catches anything thrown while mapping, scanning or releasing; the message is
                    // reported and the file fails.
                    progress.NotifyMemoryMappedFileError(file.FilePath, e.Message);
                    return false;
                }

                // VerifyStrings is evaluated first, so the strings are still checked when zeroed
                // rows have already set isOk to false.
                return VerifyStrings(file, stringOffsets, progress) && isOk;
            }

            /// <summary>
            /// Verifies the child items data file, made of blocks: an Int32 count, then that many
            /// records. Each block must fit in the file and every name offset its records hold
            /// must point at a readable string. A missing file passes.
            /// </summary>
            internal static unsafe bool CheckTreesFileIntegrity(
                MemoryMappedFileInfo file, IVerifyJetIntegrityProgress progress)
            {
                IMemoryMappedStorageFile storageFile = file.TryGetFile();

                //Optional file
                if (storageFile == null)
                    return true;

                List<(long, long)>[] stringOffsets = BuildStringOffsetLists(file);

                try
                {
                    long length;
                    byte* pointer = storageFile.AcquireReadPointer(out length);

                    try
                    {
                        long offset = MemoryMappedStorageFile.DataOffset;

                        while (offset < length)
                        {
                            // Fewer than four bytes left cannot hold a count.
                            if (offset + sizeof(int) > length)
                            {
                                progress.NotifyMemoryMappedFileError(file.FilePath, string.Format(
                                    "The block at offset {0} is cut short.", offset));
                                return false;
                            }

                            int count = *(int*)(pointer + offset);
                            long rowsOffset = offset + sizeof(int);
                            // The multiplication is done as long so that a large count cannot
                            // overflow int. For example, count 3 with 24-byte rows puts rows at
                            // offset+4, +28 and +52, and the block end at offset+76.
                            long blockEnd = rowsOffset + (long)count * file.StructSize;

                            // A negative count would put blockEnd before rowsOffset and move
                            // offset backwards, so the loop could revisit the same bytes without
                            // end.
                            if (count < 0 || blockEnd > length)
                            {
                                progress.NotifyMemoryMappedFileError(file.FilePath, string.Format(
                                    "The block at offset {0} holds an invalid row count {1}.",
                                    offset, count));
                                return false;
                            }

                            // Unlike the flat check, rows here are not tested for being all
                            // zeroes. A count of 0 gives a block of just its four-byte count.
                            for (long rowOffset = rowsOffset; rowOffset < blockEnd; rowOffset += file.StructSize)
                                AddStringOffsets(file, pointer + rowOffset, rowOffset, stringOffsets);

                            offset = blockEnd;
                        }
                    }
                    finally
                    {
                        storageFile.ReleaseReadPointer();
                    }
                }
                catch (Exception e)
                {
                    progress.NotifyMemoryMappedFileError(file.FilePath, e.Message);
                    return false;
                }

                return VerifyStrings(file, stringOffsets, progress);
            }

            /// <summary>
            /// Entry i pairs with file.StringsFiles[i]. Each entry holds the position of an offset
            /// field in the data file and the string offset read from it.
            /// </summary>
            static List<(long, long)>[] BuildStringOffsetLists(MemoryMappedFileInfo file)
            {
                List<(long, long)>[] result = new List<(long, long)>[file.StringsFiles.Length];

                for (int i = 0; i < result.Length; i++)
                    result[i] = new List<(long, long)>();

                return result;
            }

            /// <summary>
            /// Collects, for each strings file, the position of the offset field and the string
            /// offset it holds. -1 means no string and is skipped.
            /// </summary>
            static unsafe void AddStringOffsets(
                MemoryMappedFileInfo file, byte* row, long rowOffset, List<(long, long)>[] stringOffsets)
            {
                for (int i = 0; i < file.StringsFiles.Length; i++)
                {
                    MemoryMappedFileInfo.StringsFile stringsFile = file.StringsFiles[i];
                    byte* field = row + stringsFile.StringFieldOffset;

                    long stringOffset;

                    // Long fields are read as they are. Uint fields map uint.MaxValue to -1 and
                    // widen the rest, so 0xFFFFFFFF is skipped below and 100 stays 100.
                    if (stringsFile.StringFieldType == MemoryMappedFileInfo.StringsFile.OffsetFieldType.Long)
                        stringOffset = *(long*)field;
                    else
                        stringOffset = *(uint*)field == uint.MaxValue ? -1 : *(uint*)field;

                    if (stringOffset == -1)
                        continue;

                    // The first item is the field's own position in the data file: rowOffset plus
                    // the field's offset within the row.
                    stringOffsets[i].Add((rowOffset + stringsFile.StringFieldOffset, stringOffset));
                }
            }

            static bool VerifyStrings(
                MemoryMappedFileInfo file,
                List<(long, long)>[] stringOffsets,
                IVerifyJetIntegrityProgress progress)
            {
                bool isOk = true;

                for (int i = 0; i < file.StringsFiles.Length; i++)
                {
                    // A strings file that no row points into is never opened.
                    if (stringOffsets[i].Count == 0)
                        continue;

                    MemoryMappedFileInfo.StringsFile stringsFile = file.StringsFiles[i];

                    LockedStorageFile storageFile;

                    try
                    {
                        // A strings file that cannot be opened is reported and fails the check,
                        // and the remaining strings files are still checked.
                        storageFile = stringsFile.GetFile();
                    }
                    catch (Exception e)
                    {
                        progress.NotifyLockedStorageFileError(stringsFile.FilePath, e.Message);
                        isOk = false;
                        continue;
                    }

                    // A false result for this strings file fails the whole check without stopping
                    // the loop.
                    if (!VerifyStringsInFile(
                            storageFile,
                            stringsFile.FilePath,
                            stringOffsets[i],
                            file.FilePath,
                            progress))
                    {
                        isOk = false;
                    }
                }

                return isOk;
            }

            static unsafe bool IsZeroed(byte* row, int size)
            {
                // IndexOfAnyExcept returns -1 only when every byte is zero.
                return new ReadOnlySpan<byte>(row, size).IndexOfAnyExcept((byte)0) == -1;
            }
        }
    }
}
