using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Message to get a list of triggers
    /// </summary>
    public class GetTriggerListMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before the two enums.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the trigger type.
        /// </summary>
        /// <value>
        /// The trigger type.
        /// </value>
		public EnumTriggerType TriggerType;
		/// <summary>
		/// Gets or sets the trigger subtype.
		/// </summary>
		/// <value>
		/// The trigger subtype.
		/// </value>
		public EnumTriggerEventType TriggerSubtype;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Both enums are encoded as 32-bit integers in the same order as GetTriggerMessage,
            // but without a position.
            writer.WriteInt((int)TriggerType);
            writer.WriteInt((int)TriggerSubtype);
		}

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            // The values are cast without range checks.
            TriggerType = (EnumTriggerType)reader.ReadInt32();
			TriggerSubtype = (EnumTriggerEventType)reader.ReadInt32();
		}
    }
}
