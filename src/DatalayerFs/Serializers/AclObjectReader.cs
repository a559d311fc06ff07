/*
 * Reads the shared id/owner/ACL prefix of rows in files whose full row size differs per file. It
 * walks the raw mapped bytes from the end of the header at a caller-given stride. Scan does the
 * walk for all three public methods and calls a visitor on each live matching row. The visitor
 * returns false to stop, which is how ReadFirst and ReadOffset end early.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads the AclObjectRow part of the rows of a file of objects with ACLs, at the row size of
    /// that file. Rows with an Id of -1 are deleted.
    /// </summary>
    internal static unsafe class AclObjectReader
    {
        internal static List<AclObjectRow> Read(
            IFindCondition<AclObjectRow> condition, int structSize, IMemoryMappedStorageFile file)
        {
            List<AclObjectRow> result = new List<AclObjectRow>();
            // The visitor always returns true, so every live row that matches is collected.
            Scan(condition, structSize, file, (long offset, ref AclObjectRow row) =>
            {
                result.Add(row);
                return true;
            });
            return result;
        }

        internal static AclObjectRow ReadFirst(
            IFindCondition<AclObjectRow> condition, int structSize, IMemoryMappedStorageFile file)
        {
            AclObjectRow result = AclObjectRow.Empty;
            Scan(condition, structSize, file, (long offset, ref AclObjectRow row) =>
            {
                result = row;
                // Returning false stops the scan at the first match. If nothing matches, Empty (Id
                // -1) is returned.
                return false;
            });
            return result;
        }

        /// <summary>
        /// The offset of the row of the object, or -1.
        /// </summary>
        internal static long ReadOffset(int objId, int structSize, IMemoryMappedStorageFile file)
        {
            long result = -1;
            // With no condition, the id test sits in the visitor, and it stops at the first live
            // row with that id.
            Scan(null, structSize, file, (long offset, ref AclObjectRow row) =>
            {
                if (row.Id != objId)
                    return true;

                result = offset;
                return false;
            });
            return result;
        }

        delegate bool RowVisitor(long offset, ref AclObjectRow row);

        /// <summary>
        /// With a null file nothing is visited: Read returns an empty list, ReadFirst returns Empty
        /// and ReadOffset returns -1.
        /// </summary>
        static void Scan(
            IFindCondition<AclObjectRow> condition, int structSize, IMemoryMappedStorageFile file, RowVisitor visitor)
        {
            if (file == null)
                return;

            long length;
            byte* start = file.AcquireReadPointer(out length);
            try
            {
                // structSize is the full row size of that file, not 28. For example, with 52-byte
                // attribute realization rows, reads happen at HEADER_LENGTH, HEADER_LENGTH + 52
                // and so on, and a trailing partial row is skipped.
                for (long i = HeaderRow.HEADER_LENGTH; i + structSize <= length; i += structSize)
                {
                    // Only the first 28 bytes of each row are copied out, so the visitor gets a
                    // copy of the prefix, not the mapped memory.
                    AclObjectRow row = *(AclObjectRow*)(start + i);

                    if (AclObjectRow.IsEmpty(ref row))
                        continue;

                    if (condition != null && !condition.Matches(ref row))
                        continue;

                    if (!visitor(i, ref row))
                        return;
                }
            }
            finally
            {
                // The read pointer is released in finally even if a visitor or condition throws.
                file.ReleaseReadPointer();
            }
        }
    }
}
