using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Message to get a trigger
    /// </summary>
    public class GetTriggerMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before the three integers.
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
        /// Gets or sets the trigger position.
        /// </summary>
        /// <value>
        /// The trigger position.
        /// </value>
		public int Position;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

			// Both enums go out as 32-bit integers, so renumbering their members changes what the
			// peer decodes.
			writer.WriteInt((int)TriggerType);
			writer.WriteInt((int)TriggerSubtype);
			// The position follows the type and subtype, and the reader consumes the three values
			// in the same order.
			writer.WriteInt(Position);
		}

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

			// The casts do not check the value; an unknown number becomes an undefined enum value.
			TriggerType = (EnumTriggerType)reader.ReadInt32 ();
			TriggerSubtype = (EnumTriggerEventType)reader.ReadInt32 ();
			Position = reader.ReadInt32 ();
		}
    }
}
