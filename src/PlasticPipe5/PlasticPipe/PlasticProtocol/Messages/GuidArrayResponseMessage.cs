/*
 * Sends an array of GUIDs. The layout is a version byte, an int count, then each GUID through the
 * shared GUID serializer, and it is read back in that order.
 */
using PlasticPipe5.Codice.CM.Common.Serialization;
using System;
using System.Collections.Generic;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class GuidArrayResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public Guid[] GUIDs;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The count prefix tells the reader how many GUIDs follow. A zero count yields an
            // empty array.
            writer.WriteInt(GUIDs.Length);

            for (int i = 0; i < GUIDs.Length; i++)
            {
                SerializedObjectManager.SerializeGUID(GUIDs[i], writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            int nGUIDs = reader.ReadInt32();
            List<Guid> guids = new List<Guid>();

            for (int i = 0; i < nGUIDs; i++)
            {
                // Collected in a list first, then turned into the array that is stored.
                guids.Add(SerializedObjectManager.DeserializeGUID(reader));
            }

            GUIDs = guids.ToArray();
        }
    }
}
