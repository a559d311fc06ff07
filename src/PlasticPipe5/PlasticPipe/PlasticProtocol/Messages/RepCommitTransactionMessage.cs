/*
 * Names a transaction to commit by its Guid, written after the version byte through
 * SerializedObjectManager and read back with DeserializeGUID. The payload matches
 * RepRollbackTransactionMessage byte for byte.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class RepCommitTransactionMessage : INetworkMessage
    {
        public byte Version = 0;

        public Guid TrId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeGUID(TrId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            TrId = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
