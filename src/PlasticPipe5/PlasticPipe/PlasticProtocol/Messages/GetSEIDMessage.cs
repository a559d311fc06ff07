using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Request sent to obtain the SEID for a user
    /// </summary>
    public class GetSEIDMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before the credentials.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the user for the SEID
        /// </summary>
        /// <value>
        /// The user.
        /// </value>
        public string User;
        /// <summary>
        /// Gets or sets the user password.
        /// </summary>
        /// <value>
        /// The user password.
        /// </value>
        public string Password;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The user comes before the password, and the reader follows the same order.
            writer.WriteString(User);
            writer.WriteString(Password);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            User = reader.ReadString();
            Password = reader.ReadString();
        }
    }
}
