/*
 * Sends a TriggerInfo whose wire layout depends on the message version, which defaults to 2.
 * Serialize and Deserialize pass the same two flags to the trigger serializer: the first is true
 * only for version 0, the second only for version 2. Version 2 also appends a trailing
 * MaxResponseVersion byte.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateTriggerMessage : INetworkMessage
    {
        public byte Version = 2;
        public byte MaxResponseVersion = 2;

        public TriggerInfo Trigger;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            TriggerHandlerMessagesSerialization.SerializeTriggerInfo(
                Trigger,
                writer,
                Version == 0,
                Version > 1);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(
                reader, 0, 2);

            Trigger = TriggerHandlerMessagesSerialization.DeserializeTriggerInfo(
                reader,
                Version == 0,
                Version > 1);

            // Older messages carry no trailing byte, so MaxResponseVersion falls back to the
            // message version. For example, a version 1 message yields MaxResponseVersion 1.
            if (Version < 2)
            {
                MaxResponseVersion = Version;
                return;
            }

            MaxResponseVersion = reader.ReadByte();
        }
    }
}
