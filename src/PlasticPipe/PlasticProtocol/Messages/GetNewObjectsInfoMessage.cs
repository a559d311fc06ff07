/*
 * Wraps a SerializedSyncNewObjectsInfoRequest for one repository. The message writes a version
 * byte and the RepId, and the request then serializes itself. On read the same order is followed
 * and only version 0 is accepted.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetNewObjectsInfoMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public SerializedSyncNewObjectsInfoRequest ObjectsInfoRequest;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectsInfoRequest.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // The request object is created with null and populated by its own Deserialize, which
            // consumes the rest of the message.
            ObjectsInfoRequest = new SerializedSyncNewObjectsInfoRequest(null);
            ObjectsInfoRequest.Deserialize(reader);
        }
    }
}
