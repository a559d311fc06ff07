/*
 * Carries a repository id and a changeset id as a versioned request. Deserialize reads the
 * version, then the repository id, then the 64-bit changeset id, in the same order Serialize
 * writes them.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteChangesetMessage : INetworkMessage
    {
        public long RepId;
        public long ChangesetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(ChangesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ChangesetId = reader.ReadInt64();
        }

        public byte Version = 0;
    }
}
