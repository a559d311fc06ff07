/*
 * Reads, appends and rewrites a stream file of variable-length rows that follow one another. The
 * caller supplies delegates that read and write one row and that tell a live row from a deleted
 * one. Reading walks the file from its start up to the length given when the reader is acquired.
 * Appends go through a commit-or-rollback writer. Rewrite reads every live row into memory before
 * it writes them back through a reset writer.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Fills the row from the reader's current position and must leave the reader just after it,
    /// since the next row starts there.
    /// </summary>
    internal delegate void LockedRowReader<T>(ref T row, PlasticBinaryReader reader) where T : struct;

    internal delegate void LockedRowWriter<T>(ref T row, PlasticBinaryWriter writer) where T : struct;

    /// <summary>
    /// Reads and writes a locked (stream) data file whose rows have different lengths and follow
    /// one another. A deleted row keeps its place with an Id (its first field) of -1.
    /// </summary>
    internal static class LockedRowFile<T> where T : struct
    {
        internal static List<RowWithOffset<T>> ReadWithOffsets(
            IFindCondition<T> condition,
            LockedStorageFile file,
            LockedRowReader<T> readRow,
            RowPredicate<T> isLive)
        {
            List<RowWithOffset<T>> result = new List<RowWithOffset<T>>();

            long length;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out length);
            try
            {
                Stream stream = reader.GetInnerStream();

                // Stops at the length reported with the reader, not at the stream's own end.
                while (stream.Position < length)
                {
                    // Taken before the row is read, so it is the row's start offset.
                    long offset = stream.Position;

                    T row = new T();
                    // Every row is read, live or not, so the stream moves past it before the
                    // filters can skip it.
                    readRow(ref row, reader);

                    if (!isLive(ref row))
                        continue;

                    // A null condition matches every live row.
                    if (condition != null && !condition.Matches(ref row))
                        continue;

                    result.Add(new RowWithOffset<T> { Row = row, Offset = offset });
                }

                return result;
            }
            finally
            {
                // Released even when a read or a delegate throws.
                file.ReleaseReader(reader);
            }
        }

        internal static List<T> Read(
            IFindCondition<T> condition,
            LockedStorageFile file,
            LockedRowReader<T> readRow,
            RowPredicate<T> isLive)
        {
            List<T> result = new List<T>();

            foreach (RowWithOffset<T> row in ReadWithOffsets(condition, file, readRow, isLive))
                result.Add(row.Row);

            return result;
        }

        internal static void Append(IList<T> rows, LockedStorageFile file, LockedRowWriter<T> writeRow)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForAppend();
            try
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    T row = rows[i];
                    writeRow(ref row, writer);
                }

                file.CommitForAppend(writer);
            }
            catch
            {
                // Any failure while writing or committing rolls the append back and rethrows the
                // same exception.
                file.RollbackForAppend(writer);
                throw;
            }
        }

        /// <summary>
        /// Writes the file again with the live rows, after applying change to the matching ones.
        /// </summary>
        internal static int Rewrite(
            IFindCondition<T> condition,
            LockedStorageFile file,
            LockedRowReader<T> readRow,
            LockedRowWriter<T> writeRow,
            RowPredicate<T> isLive,
            RowUpdater<T> change)
        {
            // Only live rows are read, so deleted rows are not written back. For example, a file
            // of three rows with one deleted and one matching ends with two rows and returns 1.
            // Rows after a dropped one move to new offsets.
            List<T> rows = Read(null, file, readRow, isLive);
            int changed = 0;

            PlasticBinaryWriter writer = file.AcquireBinaryWriterForReset();
            try
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    T row = rows[i];

                    if (condition == null || condition.Matches(ref row))
                    {
                        change(ref row);
                        changed++;
                    }

                    writeRow(ref row, writer);
                }

                // Reached only after every row is written; any earlier failure goes to the
                // rollback instead.
                file.CommitForReset(writer, true);
                return changed;
            }
            catch
            {
                file.RollbackForReset(writer);
                throw;
            }
        }
    }
}
