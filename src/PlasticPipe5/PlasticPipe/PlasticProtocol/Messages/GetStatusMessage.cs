/*
 * Asks for the status of an operation identified by a Guid. The Guid is the only payload after the
 * version byte.
 */
using System;

using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class GetStatusMessage : INetworkMessage    
    {
        public byte Version = 0;

        public Guid Guid;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(Guid, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The Guid is read straight after the version byte, matching Serialize.
            Version = MethodVersion.Deserialize(reader);

            Guid = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
