/*
 * Wraps serialized revision merges in a versioned response. After the version byte, the merges
 * object writes itself, and on reading a new instance reads itself back.
 */
using System;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedRevisionMergesResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public SerializedRevisionMerges RevisionMerges;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            RevisionMerges.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RevisionMerges = new SerializedRevisionMerges(null);
            RevisionMerges.Deserialize(reader);
        }
    }
}
