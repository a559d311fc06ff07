/*
 * Carries a SerializedReplicationSyncStatus that writes and reads its own fields. This message
 * only adds the version byte in front of them.
 */
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedReplicationSyncStatusResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public SerializedReplicationSyncStatus ReplicationSyncStatus;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ReplicationSyncStatus.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // An empty instance is constructed with a null argument and then populated from the
            // stream by its own Deserialize.
            ReplicationSyncStatus = new SerializedReplicationSyncStatus(null);
            ReplicationSyncStatus.Deserialize(reader);
        }
    }
}
