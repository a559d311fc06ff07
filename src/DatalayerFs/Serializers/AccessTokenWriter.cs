/*
 * Changes access token rows in the mapped file. Delete blanks a token's id at a known offset
 * through a read, change, write-back helper. UpdateLastUseDate finds live tokens by id and stores
 * the date as ticks.
 */
using System;

namespace DatalayerFs.Serializers
{
    internal static partial class AccessTokenWriter
    {
        /// <summary>
        /// A deleted token keeps its place with an empty id.
        /// </summary>
        internal static void Delete(long offset, IMemoryMappedStorageFile file)
        {
            // Once the id is Guid.Empty the row fails AccessTokenReader.IsLive, and reads and
            // updates skip it.
            Edit(offset, file, (ref AccessTokenRow row) =>
            {
                unsafe
                {
                    // The 16-byte id field is written through a pointer, and fixed pins it while
                    // that happens.
                    fixed (byte* id = &row.Id.FixedElementField)
                        WriteGuid.ToRowField(Guid.Empty, id);
                }
            });
        }

        internal static void UpdateLastUseDate(Guid tokenId, DateTime lastUseDate, IMemoryMappedStorageFile file)
        {
            // The date is stored as DateTime.Ticks, so its Kind is not kept.
            RowFile<AccessTokenRow>.Update(
                new PredicateCondition<AccessTokenRow>((ref AccessTokenRow r) => AccessTokenRow.GetId(ref r) == tokenId),
                file,
                AccessTokenReader.IsLive,
                (ref AccessTokenRow r) => r.LastUseTimestamp = lastUseDate.Ticks);
        }

        /// <summary>
        /// ReadAt gives a copy of the row, and change edits only that copy. Without the WriteAt
        /// that follows, the edit would be lost.
        /// </summary>
        static void Edit(long offset, IMemoryMappedStorageFile file, RowUpdater<AccessTokenRow> change)
        {
            AccessTokenRow row = RowFile<AccessTokenRow>.ReadAt(offset, file);
            change(ref row);
            RowFile<AccessTokenRow>.WriteAt(offset, ref row, file);
        }
    }
}
