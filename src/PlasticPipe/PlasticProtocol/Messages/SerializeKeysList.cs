/*
 * Writes and reads lists of UInt128 keys. Each list is an Int32 count followed by each key as two
 * UInt64 halves, high half first and then low half. Both methods must keep that order.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal static class SerializeKeysList
    {
        internal static void Serialize(
            List<UInt128> keys,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt32(keys.Count);
            for(int i = 0; i < keys.Count; ++i)
            {
                // A key of (1 << 64) + 5 is written as a high half of 1 and then a low half of 5.
                // The cast on the next line keeps only the lower 64 bits.
                writer.WriteUInt64((ulong)(keys[i] >> 64));
                writer.WriteUInt64((ulong)keys[i]);
            }
        }

        internal static List<UInt128> Deserialize(
            PlasticBinaryReader reader)
        {
            int keysCount = reader.ReadInt32();

            List<UInt128> keys = new();

            for(int i = 0; i < keysCount; ++i)
            {
                ulong high = reader.ReadUInt64();
                ulong low = reader.ReadUInt64();

                // Rebuilds each key from the halves in the same high-then-low order they were
                // written.
                keys.Add(new UInt128(high, low));
            }

            return keys;
        }
    }
}
