/*
 * Returns a SerializedSyncNewObjectsInfoResponse as a versioned response. The wrapped object
 * writes and reads its own body after the version byte.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedSyncNewObjectsInfoResponseResponseMessage: INetworkMessage   
    {
        public byte Version = 0;

        public SerializedSyncNewObjectsInfoResponse ObjectsInfoResponse;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectsInfoResponse.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // A new instance is built with a null argument and then populated by Deserialize, so
            // ObjectsInfoResponse is never null after a read.
            ObjectsInfoResponse = new SerializedSyncNewObjectsInfoResponse(null);
            ObjectsInfoResponse.Deserialize(reader);
        }
    }
}
