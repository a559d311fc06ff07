/*
 * Writes a list of SEID values as a 32-bit count followed by each SEID in
 * SerializedSecurityObjectManager's encoding, and Deserialize reads it back the same way, so both
 * sides must share that per-item encoding.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;

using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class SerializeListOfSeids
    {
        internal static void Serialize(
            List<SEID> seids, PlasticBinaryWriter writer)
        {
            if (seids == null)
            {
                // A count of -1 stands for a null list, so Deserialize returns null rather than an
                // empty list.
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(seids.Count);

            foreach (SEID aseid in seids)
            {
                SerializedSecurityObjectManager.SerializeSEID(aseid, writer);
            }
        }

        internal static List<SEID> Deserialize(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count == -1)
                return null;

            List<SEID> result = new List<SEID>();

            // Items come back in the order they were written.
            for (int i = 0; i < count; i++)
            {
                result.Add(SerializedSecurityObjectManager.DeserializeSEID(reader));
            }

            return result;
        }
    }
}
