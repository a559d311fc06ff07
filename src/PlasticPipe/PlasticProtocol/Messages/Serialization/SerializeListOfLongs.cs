/*
 * Writes a list of longs as a 32-bit count followed by each 64-bit value, and Deserialize reads
 * that same layout back in the same order.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;

using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class SerializeListOfLongs
    {
        internal static void Serialize(
            List<long> list, PlasticBinaryWriter writer)
        {
            if (list == null)
            {
                // A count of -1 marks a null list, which keeps it apart from an empty list written
                // with count 0.
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(list.Count);

            foreach (long item in list)
            {
                writer.WriteInt64(item);
            }
        }

        internal static List<long> Deserialize(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count == -1)
                return null;

            List<long> result = new List<long>();

            // A count of 0 yields an empty list; a count of 3 reads three Int64 values.
            for (int i = 0; i < count; i++)
            {
                result.Add(reader.ReadInt64());
            }

            return result;
        }
    }
}
