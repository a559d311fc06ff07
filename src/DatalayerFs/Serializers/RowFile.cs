/*
 * Treats a memory-mapped file as a header followed by back-to-back rows of T, and offers scans,
 * positional reads, appends and in-place edits over it. Every operation acquires a pointer from
 * the file, walks or writes rows, and releases the pointer in a finally block, so a throwing
 * callback still releases it. Scans step by sizeof(T) from HeaderRow.HEADER_LENGTH and skip rows
 * the caller's isLive rejects before applying the optional condition. A null condition matches
 * every live row.
 */
using System;
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Passed by ref so a predicate can look at a row in place without copying it.
    /// </summary>
    internal delegate bool RowPredicate<T>(ref T row) where T : struct;

    /// <summary>
    /// Passed by ref; under Update it points into mapped memory, so assignments land directly in
    /// the file.
    /// </summary>
    internal delegate void RowUpdater<T>(ref T row) where T : struct;

    /// <summary>
    /// Scans and edits a memory-mapped data file of fixed-size rows of T, laid out one after the
    /// other after the file header. The readers and writers of each row type are built on it; each
    /// one says which rows are live (a deleted row keeps its place with an empty id).
    /// </summary>
    internal static unsafe class RowFile<T> where T : unmanaged
    {
        /// <summary>
        /// For the packed row structs this equals their StructSize constant. RevisionWriter derives
        /// index offsets from StructSize, so it relies on the two being equal.
        /// </summary>
        internal static readonly int RowSize = sizeof(T);

        internal static List<T> Read(
            IFindCondition<T> condition, IMemoryMappedStorageFile file, RowPredicate<T> isLive)
        {
            List<T> result = new List<T>();

            long length;
            byte* start = file.AcquireReadPointer(out length);
            try
            {
                // The bound stops before a trailing partial row. With a header of H bytes, 10-byte
                // rows and a length of H + 25, the rows at H and H + 10 are read and the last 5
                // bytes are ignored.
                for (long i = HeaderRow.HEADER_LENGTH; i + RowSize <= length; i += RowSize)
                {
                    // The row is copied out of the mapping, so the returned list stays valid after
                    // the read pointer is released.
                    T row = *(T*)(start + i);

                    // Liveness is tested before the condition, so conditions never see deleted
                    // rows.
                    if (!isLive(ref row))
                        continue;

                    if (condition != null && !condition.Matches(ref row))
                        continue;

                    result.Add(row);
                }

                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        internal static List<RowWithOffset<T>> ReadWithOffsets(
            IFindCondition<T> condition, IMemoryMappedStorageFile file, RowPredicate<T> isLive)
        {
            List<RowWithOffset<T>> result = new List<RowWithOffset<T>>();

            long length;
            byte* start = file.AcquireReadPointer(out length);
            try
            {
                for (long i = HeaderRow.HEADER_LENGTH; i + RowSize <= length; i += RowSize)
                {
                    T row = *(T*)(start + i);

                    if (!isLive(ref row))
                        continue;

                    if (condition != null && !condition.Matches(ref row))
                        continue;

                    // Offset is the byte position from the start of the file, header included.
                    result.Add(new RowWithOffset<T> { Row = row, Offset = i });
                }

                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Returns empty when no live row matches.
        /// </summary>
        internal static T ReadFirst(
            IFindCondition<T> condition, IMemoryMappedStorageFile file, RowPredicate<T> isLive, T empty)
        {
            long offset;
            return TryReadFirst(condition, file, isLive, out offset, out T row) ? row : empty;
        }

        internal static bool TryReadFirst(
            IFindCondition<T> condition,
            IMemoryMappedStorageFile file,
            RowPredicate<T> isLive,
            out long offset,
            out T result)
        {
            long length;
            byte* start = file.AcquireReadPointer(out length);
            try
            {
                for (long i = HeaderRow.HEADER_LENGTH; i + RowSize <= length; i += RowSize)
                {
                    T row = *(T*)(start + i);

                    if (!isLive(ref row))
                        continue;

                    if (condition != null && !condition.Matches(ref row))
                        continue;

                    offset = i;
                    result = row;
                    return true;
                }

                // Out parameters must be set on every path; -1 and default(T) signal that nothing
                // matched.
                offset = -1;
                result = default(T);
                return false;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        internal static T ReadAt(long offset, IMemoryMappedStorageFile file)
        {
            long length;
            byte* start = file.AcquireReadPointer(out length);
            try
            {
                // The check covers the range only. The offset must be a row start, such as one
                // returned by Append or ReadWithOffsets, and the row is returned whether it is
                // live or not.
                if (offset < HeaderRow.HEADER_LENGTH || offset + RowSize > length)
                    throw new ArgumentOutOfRangeException(nameof(offset), offset, "No row at that offset");

                return *(T*)(start + offset);
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        internal static int Count(IMemoryMappedStorageFile file, RowPredicate<T> isLive)
        {
            // Counts live rows by reading them all into a list.
            return Read(null, file, isLive).Count;
        }

        /// <summary>
        /// Appends the rows at the end of the file and returns the offset of the first one.
        /// </summary>
        internal static long Append(IList<T> rows, IMemoryMappedStorageFile file)
        {
            // Computed in long so the count times the row size cannot overflow int. For example, 3
            // rows of 74 bytes reserve 222.
            long size = (long)rows.Count * RowSize;
            long writeOffset;

            byte* start = file.AcquireAppendPointer(size, out writeOffset);
            // Tracks the bytes actually stored, so ReleaseAppendPointer is told the true amount
            // even if copying a row throws partway.
            long written = 0;
            try
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    *(T*)(start + writeOffset + written) = rows[i];
                    written += RowSize;
                }

                // The k-th row lies at writeOffset + k * RowSize. RevisionWriter builds its index
                // entries from this.
                return writeOffset;
            }
            finally
            {
                file.ReleaseAppendPointer(written);
            }
        }

        internal static long Append(ref T row, IMemoryMappedStorageFile file)
        {
            return Append(new T[] { row }, file);
        }

        internal static void WriteAt(long offset, ref T row, IMemoryMappedStorageFile file)
        {
            long length;
            byte* start = file.AcquireEditPointer(out length);
            try
            {
                // Same range-only check as ReadAt, against the length seen through the edit
                // pointer.
                if (offset < HeaderRow.HEADER_LENGTH || offset + RowSize > length)
                    throw new ArgumentOutOfRangeException(nameof(offset), offset, "No row at that offset");

                *(T*)(start + offset) = row;
            }
            finally
            {
                file.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Applies update in place to every live row that matches. Returns how many changed.
        /// </summary>
        internal static int Update(
            IFindCondition<T> condition,
            IMemoryMappedStorageFile file,
            RowPredicate<T> isLive,
            RowUpdater<T> update)
        {
            int count = 0;

            long length;
            byte* start = file.AcquireEditPointer(out length);
            try
            {
                for (long i = HeaderRow.HEADER_LENGTH; i + RowSize <= length; i += RowSize)
                {
                    // A pointer into the mapping rather than a copy, so the updater's changes need
                    // no write-back.
                    T* row = (T*)(start + i);

                    if (!isLive(ref *row))
                        continue;

                    if (condition != null && !condition.Matches(ref *row))
                        continue;

                    update(ref *row);
                    // Counts every live matching row. Callers such as ReviewUserWriter.Delete
                    // narrow the change to the first match through their own condition.
                    count++;
                }

                return count;
            }
            finally
            {
                file.ReleaseEditPointer();
            }
        }
    }

    /// <summary>
    /// A condition given as a predicate, for the readers and writers that filter by a plain value.
    /// </summary>
    internal class PredicateCondition<T> : IFindCondition<T> where T : struct
    {
        internal PredicateCondition(RowPredicate<T> predicate)
        {
            mPredicate = predicate;
        }

        /// <summary>
        /// Implemented explicitly, so Matches can be called only through the IFindCondition
        /// interface.
        /// </summary>
        bool IFindCondition<T>.Matches(ref T current)
        {
            return mPredicate(ref current);
        }

        readonly RowPredicate<T> mPredicate;
    }
}
