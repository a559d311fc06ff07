/*
 * Reads the live rows of a pending blobs file that match a condition and turns them into
 * BlobInLocalStorage objects. Alongside, it returns each row's byte offset, which
 * BlobInLocalStorageWriter.UpdateStatus takes to change those same rows in place. Rows with an
 * ObjectId of -1 are skipped as deleted.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.OrganizationMoving.Serializers
{
    /// <summary>
    /// Reads the pending blobs list of an organization move.
    /// </summary>
    internal static class BlobInLocalStorageReader
    {
        /// <summary>
        /// rowOffsets[i] is where result[i] is in the file.
        /// </summary>
        internal static List<BlobInLocalStorage> Read(
            IFindCondition<BlobInLocalStorageRow> condition,
            IMemoryMappedStorageFile file,
            out List<long> rowOffsets)
        {
            List<BlobInLocalStorage> result = new List<BlobInLocalStorage>();
            rowOffsets = new List<long>();

            foreach (RowWithOffset<BlobInLocalStorageRow> row in
                RowFile<BlobInLocalStorageRow>.ReadWithOffsets(condition, file, IsLive))
            {
                // Action and Status are stored as single bytes and cast back to their enums
                // without a range check.
                result.Add(new BlobInLocalStorage(
                    row.Row.ObjectId,
                    row.Row.Segment,
                    row.Row.Size,
                    (BlobInLocalStorage.LocalBlobAction)row.Row.Action,
                    (BlobInLocalStorage.LocalBlobStatus)row.Row.Status));
                rowOffsets.Add(row.Offset);
            }

            return result;
        }

        internal static List<long> ReadRowOffsets(IFindCondition<BlobInLocalStorageRow> condition, IMemoryMappedStorageFile file)
        {
            List<long> rowOffsets;
            // Builds the blob objects too, then drops them; only the offsets leave this method.
            Read(condition, file, out rowOffsets);
            return rowOffsets;
        }

        /// <summary>
        /// A row is live unless its ObjectId is -1, the deleted marker. A row that has been cleared
        /// this way is never returned, so its offset never reaches UpdateStatus.
        /// </summary>
        internal static bool IsLive(ref BlobInLocalStorageRow row)
        {
            return row.ObjectId != -1;
        }
    }
}
