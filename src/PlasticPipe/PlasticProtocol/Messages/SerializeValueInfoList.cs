/*
 * Writes and reads lists of ValueInfo. Each list is an Int32 count followed by one entry per item.
 * A real entry is its Id as a UInt32, its Size as an Int64 and its Hash as a UInt64, 20 bytes in
 * all. A null entry is a lone Id of 0, 4 bytes, with no size or hash.
 */
using System.Collections.Generic;

using Codice.Accelerator.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal static class SerializeValueInfoList
    {
        internal static void Serialize(
            List<ValueInfo> values,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt32(values.Count);
            foreach(var value in values)
            {
                // Null entries are kept in place rather than skipped, so positions in the list
                // survive the round trip.
                if(value == null)
                {
                    writer.WriteUInt32(0);
                    continue;
                }

                writer.WriteUInt32(value.Id);
                writer.WriteInt64(value.Size);
                writer.WriteUInt64(value.Hash);
            }
        }

        internal static List<ValueInfo> Deserialize(
            PlasticBinaryReader reader)
        {
            int valuesCount = reader.ReadInt32();

            List<ValueInfo> result = new();

            for(int i = 0; i < valuesCount; ++i)
            {
                uint id = reader.ReadUInt32();

                // An id of 0 marks a null entry that carries no size or hash, so the reader goes
                // straight to the next entry.
                if(id == 0)
                {
                    result.Add(null);
                    continue;
                }

                long size = reader.ReadInt64();
                ulong hash = reader.ReadUInt64();

                result.Add(new ValueInfo(id, size, hash));
            }

            return result;
        }
    }
}
