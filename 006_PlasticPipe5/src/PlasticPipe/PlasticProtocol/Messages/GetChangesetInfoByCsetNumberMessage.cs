/*
 * Asks for changeset info by repository id and changeset number. The version goes first, then the
 * repository id, then CsetNumber as a 64-bit value, and Deserialize reads them back in the same
 * order.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetChangesetInfoByCsetNumberMessage : INetworkMessage
    {
        public long RepId;
        public long CsetNumber;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(CsetNumber);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CsetNumber = reader.ReadInt64();
        }

        public byte Version = 0;
    }
}
