/*
 * Carries a repository id and a starting tick value. FromUtcTicks is written as an unsigned 64-bit
 * value after the version and repository id, and Deserialize reads it back in the same position.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetMergeLinksMessage : INetworkMessage
    {
        public long RepId;
        public ulong FromUtcTicks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteUlong(FromUtcTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            FromUtcTicks = reader.ReadUInt64();
        }

        public byte Version = 0;
    }
}
