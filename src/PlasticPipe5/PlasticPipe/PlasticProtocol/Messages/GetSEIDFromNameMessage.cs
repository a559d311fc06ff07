using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Request sent to obtain the SEID from a name
    /// </summary>
    public class GetSEIDFromNameMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before the name and flag.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the name
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name;
        /// <summary>
        /// Checks if the name is a group
        /// </summary>
        public bool IsGroup;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The name precedes the flag telling whether it refers to a group, so the reader takes
            // the string first.
            writer.WriteString(Name);
            writer.WriteBool(IsGroup);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            Name = reader.ReadString();
            IsGroup = reader.ReadBoolean();
        }
    }
}
