/*
 * Sends a repository id and a LongArray of revision ids. After the version and repository id, the
 * array serializes itself, and Deserialize rebuilds it in that same position.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UnarchiveDataMessage : INetworkMessage
    {
        public long RepId;
        public LongArray RevIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            RevIds.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // A new LongArray is created with a null argument and then filled from the stream by
            // its own Deserialize.
            RevIds = new LongArray(null);
            RevIds.Deserialize(reader);
        }

        public byte Version = 0;
    }
}
