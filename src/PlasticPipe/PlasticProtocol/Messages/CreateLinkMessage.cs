/*
 * Carries a request to create a link in a repository across the network. Serialize writes a
 * version byte, then the repository id, then one link record. Deserialize reads the same three
 * parts in the same order, so both sides must agree on that order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using System;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateLinkMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepId RepId;
        public LinkInfo LinkInfo;

        /// <summary>
        /// The order version, repository id, link info is the wire layout that Deserialize reads
        /// back.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleLinkInfo(LinkInfo, writer);
        }

        /// <summary>
        /// The version is read first, as Serialize wrote it, before the payload fields.
        /// </summary>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkInfo = ObjectSerialization.DeserializeSingleLinkInfo(reader);
        }
    }
}
