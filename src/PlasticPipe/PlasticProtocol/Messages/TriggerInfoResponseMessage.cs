/*
 * Response carrying a single TriggerInfo behind a version byte. Serialize and Deserialize both
 * pass the trigger to TriggerHandlerMessagesSerialization with two flags derived from that
 * version, so the trigger layout changes with it.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class TriggerInfoResponseMessage : INetworkMessage
    {
        public byte Version = 2;
        public TriggerInfo Trigger;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Version 0 sets the first flag and version 2 sets the second, while version 1 clears
            // both. Deserialize must derive the same flags from the version it reads.
            TriggerHandlerMessagesSerialization.SerializeTriggerInfo(
                Trigger,
                writer,
                Version == 0,
                Version > 1);
        }
        
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(
                reader,
                0,
                2);

            Trigger = TriggerHandlerMessagesSerialization.DeserializeTriggerInfo(
                reader,
                Version == 0,
                Version > 1);
        }
    }
}
