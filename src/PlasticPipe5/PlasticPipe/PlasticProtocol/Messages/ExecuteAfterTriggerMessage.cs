using PlasticPipe5.Codice.CM.Common.Serialization;
using System;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Message to execute a trigger
    /// </summary>
    public class ExecuteAfterTriggerMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before the trigger identifier.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the trigger GUID.
        /// </summary>
        /// <value>
        /// The trigger GUID.
        /// </value>
        public Guid GUID;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The trigger is identified only by its GUID, not by its full info.
            SerializedObjectManager.SerializeGUID(GUID, writer);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            GUID = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
