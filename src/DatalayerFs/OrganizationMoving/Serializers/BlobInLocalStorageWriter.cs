/*
 * Appends pending blob rows to the local storage file, and later rewrites the status byte of rows
 * found through the offsets that BlobInLocalStorageReader returns. The enums are narrowed to bytes
 * when written.
 */
using System.Collections.Generic;
using System.Linq;

using DatalayerFs.Serializers;

namespace DatalayerFs.OrganizationMoving.Serializers
{
    /// <summary>
    /// Writes the pending blobs list of an organization move and records how each blob went.
    /// </summary>
    internal static class BlobInLocalStorageWriter
    {
        internal static void Write(IEnumerable<BlobInLocalStorage> blobs, IMemoryMappedStorageFile file)
        {
            List<BlobInLocalStorageRow> rows = blobs.Select(b => new BlobInLocalStorageRow
            {
                ObjectId = b.ObjectId,
                Segment = b.Segment,
                Size = b.Size,
                Action = (byte)b.Action,
                Status = (byte)b.Status
            }).ToList();

            // An empty input returns before Append is called, so the file is left untouched.
            if (rows.Count == 0)
                return;

            RowFile<BlobInLocalStorageRow>.Append(rows, file);
        }

        internal static void UpdateStatus(
            List<long> rowOffsets, BlobInLocalStorage.LocalBlobStatus status, IMemoryMappedStorageFile file)
        {
            // Each row is read, changed only in its Status and written back at the same offset, so
            // the offsets must come from a read of this same file.
            foreach (long offset in rowOffsets)
            {
                BlobInLocalStorageRow row = RowFile<BlobInLocalStorageRow>.ReadAt(offset, file);
                row.Status = (byte)status;
                RowFile<BlobInLocalStorageRow>.WriteAt(offset, ref row, file);
            }
        }
    }
}
