/*
 * Sends a SerializedSyncNewObjectsInfoRequest for one repository. After the version byte come the
 * repository id and then the request object's own serialized body. Deserialize mirrors that order
 * and builds a fresh request instance to read into.
 */
using System;

using PlasticPipe5.Codice.CM.Common.Serialization;

using PlasticPipe5.Codice.CM.Common.Serialization.Replication;
using PlasticPipe5.Codice.CM.Common.Replication;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class GetNewObjectsInfoMessage: INetworkMessage 
    {
        public byte Version = 0;

        public long RepId;
        public SerializedSyncNewObjectsInfoRequest ObjectsInfoRequest;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectsInfoRequest.Serialize(writer);
        }
        
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // ObjectsInfoRequest must be non-null for Serialize. On read it is always recreated,
            // so a caller's earlier instance is replaced.
            ObjectsInfoRequest = new SerializedSyncNewObjectsInfoRequest(null);
            ObjectsInfoRequest.Deserialize(reader);
        }
    }
}
