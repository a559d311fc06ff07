using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization.ReplicationHandlerMessagesSerialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Response carrying a ReplicationStatus, encoded by ReplicationStatusSerializer after the
    /// version byte.
    /// </summary>
    public class ReplicationStatusResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public ReplicationStatus ReplicationStatus;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Field order must match DeserializeReplicationStatus, since the reader has no field
            // tags.
            ReplicationStatusSerializer.SerializeReplicationStatus(
                ReplicationStatus, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            ReplicationStatus = ReplicationStatusSerializer.
                DeserializeReplicationStatus(reader);
        }
    }
}
