using PlasticPipe5.Codice.CM.Common.Serialization;
using System;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Request to delete a link: the repository id, then the link id as a long.
    /// </summary>
    public class DeleteLinkMessage : INetworkMessage
    {
        public byte Version = 0;

        public long RepId;
        public long LinkId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(LinkId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            // The read order must follow the write order, with the repository id before the link
            // id.
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkId = reader.ReadInt64();
        }
    }
}
