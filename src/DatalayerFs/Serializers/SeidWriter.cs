/*
 * Writes SEID rows in the field order SeidReader reads them. New rows are appended and committed,
 * or rolled back when writing throws. A data change loads every row, applies the change to each
 * one and writes them all back through a reset writer. The activation flag is overwritten in place
 * at a fixed distance from the row start.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes SeidRow rows to a SEID file. Rows have different lengths, so a change of the data
    /// rewrites the file; the activation flag is edited in place.
    /// </summary>
    internal static class SeidWriter
    {
        internal static void Write(SeidRow row, LockedStorageFile file)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForAppend();
            try
            {
                WriteRow(ref row, writer);
                file.CommitForAppend(writer);
            }
            catch
            {
                file.RollbackForAppend(writer);
                throw;
            }
        }

        /// <summary>
        /// offset is where the row starts (see SeidReader.ReadOffset).
        /// </summary>
        internal static void UpdateActivationStatus(bool isActive, long offset, LockedStorageFile file)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForEditFixedLengthFields();
            try
            {
                // A row starts with an Int32 id and a one-byte IsGroup flag, so IsActive sits 5
                // bytes in. For example, a row that starts at offset 100 has its flag at 105.
                writer.GetInnerStream().Seek(offset + sizeof(int) + sizeof(bool), SeekOrigin.Begin);
                writer.WriteBool(isActive);
            }
            finally
            {
                file.ReleaseBinaryWriterForEditFixedLengthFields(writer);
            }
        }

        /// <summary>
        /// Gives the SEID a new data value, keeping its id.
        /// </summary>
        internal static void UpdateData(SEID oldSeid, string newData, LockedStorageFile file)
        {
            // Matching on both the data and the group flag keeps a user and a group with the same
            // data apart. Every matching row is changed.
            Rewrite(file, (ref SeidRow row) =>
            {
                if (row.Data == oldSeid.Data && row.IsGroup == oldSeid.IsGroup)
                    row.Data = newData;
            });
        }

        internal static void UpdateSingleDataForTesting(string oldData, string newData, LockedStorageFile file)
        {
            Rewrite(file, (ref SeidRow row) =>
            {
                if (row.Data == oldData)
                    row.Data = newData;
            });
        }

        internal static void UpdateAllSeidsForTesting(string newData, LockedStorageFile file)
        {
            Rewrite(file, (ref SeidRow row) => row.Data = newData);
        }

        internal static void WriteRow(ref SeidRow row, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(row.Id);
            writer.WriteBool(row.IsGroup);
            writer.WriteBool(row.IsActive);
            writer.WriteString(row.Data);
        }

        delegate void RowChange(ref SeidRow row);

        static void Rewrite(LockedStorageFile file, RowChange change)
        {
            // All rows are loaded before the reset writer is acquired. Each row is then written
            // back in its old order, changed or not, so ids and row order stay the same.
            List<SeidRow> rows = SeidReader.ReadAll(file);

            PlasticBinaryWriter writer = file.AcquireBinaryWriterForReset();
            try
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    SeidRow row = rows[i];
                    change(ref row);
                    WriteRow(ref row, writer);
                }

                file.CommitForReset(writer, true);
            }
            catch
            {
                // On any failure the reset is rolled back and the exception is rethrown.
                file.RollbackForReset(writer);
                throw;
            }
        }
    }
}
