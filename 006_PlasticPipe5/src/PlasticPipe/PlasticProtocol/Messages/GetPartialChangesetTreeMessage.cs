/*
 * Carries a repository id and a changeset id for a partial tree request. The version is written
 * first, then the repository id and CsetId, and Deserialize reads them back in that order.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetPartialChangesetTreeMessage : INetworkMessage
    {
        public long RepId;
        public long CsetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(CsetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CsetId = reader.ReadInt64();
        }

        public byte Version = 0;
    }
}
