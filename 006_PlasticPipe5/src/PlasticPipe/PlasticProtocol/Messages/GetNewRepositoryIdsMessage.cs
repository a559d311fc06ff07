/*
 * Carries a repository id and a Size count. Size is written as a 32-bit int after the version and
 * repository id, and Deserialize restores it with ReadInt32 in the same position.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetNewRepositoryIdsMessage : INetworkMessage
    {
        public long RepId;
        public int Size;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt(Size);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Size = reader.ReadInt32();
        }

        public byte Version = 0;
    }
}
