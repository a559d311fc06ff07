/*
 * Wraps one trigger for a delete request, handing its layout to the shared trigger serializer with
 * two flags taken from the message version.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteTriggerMessage : INetworkMessage
    {
        public byte Version = 2;

        public TriggerInfo Trigger;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The first flag is true only for version 0 and the second only for version 2, so the
            // default version 2 passes false and true; version 1 passes false for both.
            TriggerHandlerMessagesSerialization.SerializeTriggerInfo(
                Trigger,
                writer,
                Version == 0,
                Version > 1);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            // The reader works out the flags from the version it just read, so they match what the
            // writer used.
            Trigger = TriggerHandlerMessagesSerialization.DeserializeTriggerInfo(
                reader,
                Version == 0,
                Version > 1);
        }
    }
}
