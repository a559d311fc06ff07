/*
 * Scans a memory-mapped file of 53-byte ChangesetRow records that start after the first 10 bytes;
 * each method holds the read pointer for one pass and releases it in finally. Rows with Id -1 are
 * passed over everywhere except in ReadOffsetByObjectId. ReadFirst and ReadNewestChangeset also
 * skip and log rows whose ChangesetId equals ParentId. Results come back as row copies, a list, a
 * count, an offset, or ChangesetRow.Empty when nothing qualifies.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Codice.LogWrapper;

namespace DatalayerFs.Serializers
{
    internal static class ChangesetReader
    {
        /// <summary>
        /// Returns true when ReadFirst finds a row, that is, when the returned row is not Empty.
        /// </summary>
        internal static bool Any(IFindCondition<ChangesetRow> condition, IMemoryMappedStorageFile file)
        {
            ChangesetRow csetRow = ReadFirst(condition, file);
            return !ChangesetRow.IsEmpty(ref csetRow);
        }

        internal static unsafe ChangesetRow ReadFirst(
            IFindCondition<ChangesetRow> condition, IMemoryMappedStorageFile file)
        {
            long length;

            byte* startPointer = file.AcquireReadPointer(out length);
            try
            {
                for (long i = 10; i < length; i += ChangesetRow.StructSize)
                {
                    ChangesetRow csetRow = *(ChangesetRow*)(startPointer + i);

                    if (csetRow.Id == -1)
                        continue;

                    if (csetRow.ChangesetId == csetRow.ParentId)
                    {
                        mLog.ErrorFormat("Skip corrupted changeset at offset {0}", i);
                        continue;
                    }

                    if (condition != null && !condition.Matches(ref csetRow))
                        continue;

                    return csetRow;
                }

                return ChangesetRow.Empty;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Keeps the row with the greatest TimeStamp among rows whose Id and BranchId are not -1;
        /// returns Empty when the file has no such rows.
        /// </summary>
        internal static unsafe ChangesetRow ReadNewestChangeset(IMemoryMappedStorageFile file)
        {
            ChangesetRow newestChangeset = ChangesetRow.Empty;
            long length;

            byte* startPointer = file.AcquireReadPointer(out length);
            try
            {
                for (long i = 10; i < length; i += ChangesetRow.StructSize)
                {
                    ChangesetRow csetRow = *(ChangesetRow*)(startPointer + i);

                    if (csetRow.Id == -1 || csetRow.BranchId == -1)
                        continue;

                    if (csetRow.ChangesetId == csetRow.ParentId)
                    {
                        mLog.ErrorFormat("Skip corrupted changeset at offset {0}", i);
                        continue;
                    }

                    // Only a strictly smaller timestamp is skipped, so on ties the later row wins:
                    // timestamps 5, 9 and 9 at offsets 10, 63 and 116 return the row at 116.
                    // Because Empty's TimeStamp is 0, the first row with a non-negative timestamp
                    // is taken.
                    if (csetRow.TimeStamp < newestChangeset.TimeStamp)
                        continue;

                    newestChangeset = csetRow;
                }

                return newestChangeset;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        internal static List<ChangesetRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        /// <summary>
        /// Returns the byte offset of the first row whose Id equals objId, or -1 if there is none;
        /// the third row, for example, is at 10 + 2 * 53 = 116.
        /// </summary>
        internal static unsafe long ReadOffsetByObjectId(int objId, IMemoryMappedStorageFile file)
        {
            long length;

            byte* startPointer = file.AcquireReadPointer(out length);
            try
            {
                for (long i = 10; i < length; i += ChangesetRow.StructSize)
                {
                    ChangesetRow csetRow = *(ChangesetRow*)(startPointer + i);

                    if(csetRow.Id == objId)
                        return i;
                }

                return -1;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        internal static unsafe List<ChangesetRow> Read(
            IFindCondition<ChangesetRow> condition,
            IMemoryMappedStorageFile file)
        {
            long length;

            byte* startPointer = file.AcquireReadPointer(out length);
            try
            {
                List<ChangesetRow> result = new List<ChangesetRow>();
                for (long i = 10; i < length; i += ChangesetRow.StructSize)
                {
                    ChangesetRow csetRow = *(ChangesetRow*)(startPointer + i);

                    if (csetRow.Id == -1)
                        continue;

                    if (condition != null && !condition.Matches(ref csetRow))
                        continue;

                    result.Add(csetRow);
                }

                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// The function compares each row against the current pick, which starts as Empty, and
        /// returns true to replace it; the last replacement is returned.
        /// </summary>
        internal static unsafe ChangesetRow Select(
            ISelectFunction<ChangesetRow> function, IMemoryMappedStorageFile file)
        {
            long length;

            byte* startPointer = file.AcquireReadPointer(out length);
            try
            {
                ChangesetRow result = ChangesetRow.Empty;
                for (long i = 10; i < length; i += ChangesetRow.StructSize)
                {
                    ChangesetRow csetRow = *(ChangesetRow*)(startPointer + i);

                    if (csetRow.Id == -1)
                        continue;

                    if (!function.IsSelected(ref csetRow, ref result))
                        continue;

                    result = csetRow;
                }

                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Counts the rows whose Id is not -1.
        /// </summary>
        internal static unsafe Int32 Count(IMemoryMappedStorageFile file)
        {
            Int32 count = 0;
            long length;

            byte* startPointer = file.AcquireReadPointer(out length);
            try
            {
                for (long i = 10; i < length; i += ChangesetRow.StructSize)
                {
                    ChangesetRow csetRow = *(ChangesetRow*)(startPointer + i);

                    if (csetRow.Id == -1)
                        continue;

                    ++count;
                }

                return count;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
