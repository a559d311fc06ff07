using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Appends ItemRow rows to an items data file; ownerIds[i] is the owner SEID id of items[i].
    /// </summary>
    internal static class ItemWriter
    {
        internal static void Write(List<ItemInfo> items, List<int> ownerIds, IMemoryMappedStorageFile file)
        {
            ItemRow[] rows = new ItemRow[items.Count];

            for (int i = 0; i < items.Count; i++)
            {
                ItemInfo item = items[i];
                // A new item gets its GUID here, as the store gives new branches theirs.
                if (item.GUID == Guid.Empty)
                    item.GUID = Guid.NewGuid();

                rows[i].Id = (int)item.Id;
                rows[i].OwnerId = ownerIds[i];
                rows[i].Timestamp = item.UtcTimeStamp.Ticks;
                rows[i].Type = (byte)item.Type;

                unsafe
                {
                    fixed (byte* guid = rows[i].Guid)
                        WriteGuid.ToRowField(item.GUID, guid);
                }
            }

            RowFile<ItemRow>.Append(rows, file);
        }
    }
}
