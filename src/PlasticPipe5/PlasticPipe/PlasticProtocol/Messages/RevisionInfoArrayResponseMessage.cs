/*
 * Wraps a revision info array in a versioned response. The array serializes itself after the
 * version byte, and on reading a new instance deserializes itself from the stream.
 */
using System;

using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class RevisionInfoArrayResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public RevisionInfoArray RevisionInfos;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            RevisionInfos.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RevisionInfos = new RevisionInfoArray(null);
            RevisionInfos.Deserialize(reader);
        }
    }
}
