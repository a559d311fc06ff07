/*
 * Carries a request to delete a link, given a repository id and the link's numeric id. The fields
 * go out as version byte, repository id, then one 64-bit link id, and are read back in that order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using System;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteLinkMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepId RepId;
        public long LinkId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Written as an 8-byte value, so the reader must use ReadInt64 to stay aligned.
            writer.WriteLong(LinkId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkId = reader.ReadInt64();
        }
    }
}
