/*
 * Carries a repository id and a tick value. UtcTimeTicks is written as an unsigned 64-bit value
 * after the version and repository id, and it is read back with ReadUInt64 in the same slot.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ResetRepositoryDateIfEmptyMessage : INetworkMessage
    {
        public long RepId;
        public ulong UtcTimeTicks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteUlong(UtcTimeTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            UtcTimeTicks = reader.ReadUInt64();
        }

        public byte Version = 0;
    }
}
