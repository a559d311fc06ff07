/*
 * Wraps one trigger for an update request, with the same layout as the delete message: the version
 * byte, then the trigger written through the shared serializer.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateTriggerMessage : INetworkMessage
    {
        public byte Version = 2;

        public TriggerInfo Trigger;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Version 0 sets the first flag and version 2 the second, so a version 1 writer passes
            // false for both.
            TriggerHandlerMessagesSerialization.SerializeTriggerInfo(
                Trigger,
                writer,
                Version == 0,
                Version > 1);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            // Both flags come from the version just read, so the reader follows the same layout
            // the writer chose.
            Trigger = TriggerHandlerMessagesSerialization.DeserializeTriggerInfo(
                reader,
                Version == 0,
                Version > 1);
        }
    }
}
