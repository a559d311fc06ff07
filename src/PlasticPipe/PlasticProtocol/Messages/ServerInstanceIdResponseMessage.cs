/*
 * Returns an optional server instance id as a presence flag followed, when the flag is set, by a
 * GUID.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ServerInstanceIdResponseMessage : INetworkMessage
    {
        public byte Version;
        public object InstanceId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteBool(InstanceId != null);

            // InstanceId is typed as object but must hold a boxed Guid when non-null, or this cast
            // throws.
            if (InstanceId != null)
                SerializedObjectManager.SerializeGUID(
                    (Guid)InstanceId, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            bool hasInstancedId = reader.ReadBoolean();

            // When the flag is false, InstanceId is not assigned, so it keeps whatever value it
            // had.
            if (hasInstancedId)
                InstanceId = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
