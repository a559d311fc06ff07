/*
 * Returns a ReplicationStatus behind a version byte and delegates its layout to
 * ReplicationStatusSerializer. That serializer is brought into scope through the static import of
 * ReplicationHandlerMessagesSerialization.
 */
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using static PlasticPipe.PlasticProtocol.Messages.Serialization.ReplicationHandlerMessagesSerialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicationStatusResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public ReplicationStatus ReplicationStatus;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // ReplicationStatus must be set before Serialize runs; it is passed straight to the
            // serializer with no null check here.
            ReplicationStatusSerializer.SerializeReplicationStatus(
                ReplicationStatus, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            ReplicationStatus = ReplicationStatusSerializer.
                DeserializeReplicationStatus(reader);
        }
    }
}
