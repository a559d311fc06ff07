/*
 * Wraps one changeset info in a versioned response. Both directions delegate the payload to the
 * shared single-changeset serializer, after the version byte.
 */
using System;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class ChangesetInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public ChangesetInfo CsetInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeSingleChangesetInfo(CsetInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            CsetInfo = ObjectSerialization.DeserializeSingleChangesetInfo(reader);
        }
    }
}
