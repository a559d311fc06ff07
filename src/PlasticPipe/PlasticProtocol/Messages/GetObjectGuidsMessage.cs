/*
 * Sends a repository id and a LongArray of object ids. The array writes itself after the version
 * and repository id, and on receipt it is rebuilt at the same point.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectGuidsMessage : INetworkMessage
    {
        public long RepId;
        public LongArray ObjIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjIds.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // An empty LongArray is constructed with a null argument and populated by its own
            // Deserialize.
            ObjIds = new LongArray(null);
            ObjIds.Deserialize(reader);
        }

        public byte Version = 0;
    }
}
