using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Message to update a trigger
    /// </summary>
    public class UpdateTriggerMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before the trigger.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the trigger.
        /// </summary>
        /// <value>
        /// The trigger.
        /// </value>
        public TriggerInfo Trigger;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Uses the same trigger encoding as the create message.
            TriggerHandlerMessagesSerialization.SerializeTriggerInfo(Trigger, writer);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            Trigger = TriggerHandlerMessagesSerialization.DeserializeTriggerInfo(reader);
        }
    }
}
