using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Message to receive trigger info array
    /// </summary>
    public class TriggerInfoArrayResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this reply, sent before the array.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the Trigger array.
        /// </summary>
        /// <value>
        /// The Trigger array.
        /// </value>
        public TriggerInfo[] TriggerArray;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // How the array is counted, and how null is handled, is left to the array helper.
            TriggerHandlerMessagesSerialization.SerializeTriggerInfoArray(TriggerArray, writer);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            TriggerArray = TriggerHandlerMessagesSerialization.DeserializeTriggerInfoArray(reader);
        }
    }
}
