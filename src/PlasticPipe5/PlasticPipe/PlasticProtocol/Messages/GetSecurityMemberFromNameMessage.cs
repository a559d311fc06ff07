using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Request sent to obtain a Security Member from its name
    /// </summary>
    public class GetSecurityMemberFromNameMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before the name.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// The SecurityMember name
        /// </summary>
        public string Name;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Unlike the pattern request, no presence flag is written, so the name goes straight
            // to the writer.
            writer.WriteString(Name);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            Name = reader.ReadString();
        }
    }
}
