/*
 * Reads the variable-length rows of a SEID file by walking a locked file's binary reader from the
 * start up to the content length it reports. Scan holds the reader and releases it afterwards.
 * Read, ReadOffset and ReadAllContent each pass Scan a visitor that either collects rows or stops
 * at the first match. No row is filtered out here, so inactive rows are returned too.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads the SeidRow rows of a SEID file, one after the other (see SeidRow for the layout).
    /// </summary>
    internal static class SeidReader
    {
        /// <summary>
        /// A snapshot of the whole file: every row, the content length that Scan returned, and the
        /// last write time read after the reader has been released.
        /// </summary>
        internal class ContentInfo
        {
            internal List<SeidRow> Seids;
            internal long Length;
            internal DateTime LastWriteUtcTime;
        }

        /// <summary>
        /// Reads the row at the reader's position and leaves the reader after it.
        /// </summary>
        internal static SeidRow ReadNext(PlasticBinaryReader reader)
        {
            SeidRow row = new SeidRow();
            ReadRow(ref row, reader);
            return row;
        }

        internal static void ReadRow(ref SeidRow row, PlasticBinaryReader reader)
        {
            row.Id = reader.ReadInt32();
            row.IsGroup = reader.ReadBoolean();
            row.IsActive = reader.ReadBoolean();
            row.Data = reader.ReadString();
        }

        internal static List<SeidRow> Read(IFindCondition<SeidRow> condition, LockedStorageFile file)
        {
            List<SeidRow> result = new List<SeidRow>();

            Scan(file, (long offset, ref SeidRow row) =>
            {
                if (condition == null || condition.Matches(ref row))
                    result.Add(row);
                return true;
            });

            return result;
        }

        internal static List<SeidRow> ReadAll(LockedStorageFile file)
        {
            return Read(null, file);
        }

        internal static SeidRow ReadFirst(IFindCondition<SeidRow> condition, LockedStorageFile file)
        {
            SeidRow row;
            // ReadOffset's -1 is the only sign of no match, because the row it hands back in that
            // case is Empty.
            return ReadOffset(condition, out row, file) == -1 ? SeidRow.Empty : row;
        }

        /// <summary>
        /// The offset of the first matching row (where its IsActive flag is), or -1.
        /// </summary>
        internal static long ReadOffset(IFindCondition<SeidRow> condition, out SeidRow row, LockedStorageFile file)
        {
            long result = -1;
            SeidRow found = SeidRow.Empty;

            Scan(file, (long offset, ref SeidRow current) =>
            {
                // A null condition matches the first row, so with no condition only an empty file
                // gives -1.
                if (condition != null && !condition.Matches(ref current))
                    return true;

                // The offset was taken before the row was read, so it is where the row starts.
                // SeidWriter.UpdateActivationStatus adds its field sizes to this value.
                result = offset;
                // An out parameter cannot be used inside a lambda, so the match goes to a local
                // and is copied to row after the scan.
                found = current;
                return false;
            });

            row = found;
            return result;
        }

        internal static ContentInfo ReadAllContent(LockedStorageFile file)
        {
            ContentInfo result = new ContentInfo();
            result.Seids = new List<SeidRow>();

            result.Length = Scan(file, (long offset, ref SeidRow row) =>
            {
                result.Seids.Add(row);
                return true;
            });

            result.LastWriteUtcTime = file.GetLastWriteUtcTime();
            return result;
        }

        delegate bool RowVisitor(long offset, ref SeidRow row);

        /// <summary>
        /// Visits the rows until the visitor returns false; returns the content length.
        /// </summary>
        static long Scan(LockedStorageFile file, RowVisitor visitor)
        {
            long length;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out length);
            try
            {
                Stream stream = reader.GetInnerStream();

                // Rows have no fixed size, so each one is decoded to find where the next begins.
                // The loop ends at the length the file reported, not at the end of the stream.
                while (stream.Position < length)
                {
                    long offset = stream.Position;

                    SeidRow row = new SeidRow();
                    ReadRow(ref row, reader);

                    if (!visitor(offset, ref row))
                        break;
                }

                return length;
            }
            finally
            {
                // This also runs when a row fails to decode, so the reader is given back in every
                // case.
                file.ReleaseReader(reader);
            }
        }
    }
}
