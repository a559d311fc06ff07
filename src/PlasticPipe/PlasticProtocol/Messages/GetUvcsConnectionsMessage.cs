/*
 * Asks for the connections of one repository, written as a version byte and the repository id.
 * Deserialize must read the same two fields in the same order.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetUvcsConnectionsMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }
    }
}
