/*
 * Response carrying an optional server instance GUID: a presence flag, then the GUID only when it
 * is set.
 */
using System;

using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class ServerInstanceIdResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public object InstanceId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteBool(!(this.InstanceId == null));
            if (this.InstanceId != null)
            {
                // InstanceId is typed object but is unboxed as Guid, so any non-Guid value throws
                // here.
                SerializedObjectManager.SerializeGUID((Guid)this.InstanceId, writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            // With a false flag, InstanceId is left as it was, which is null on a new message.
            if (reader.ReadBoolean())
            {
                this.InstanceId = SerializedObjectManager.DeserializeGUID(reader);
            }
        }
    }
}
