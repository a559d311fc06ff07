using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Class representing the ChangeUserPassword request to the server
    /// </summary>
    public class ChangeUserPasswordMessage : INetworkMessage
    {
        /// <summary>
        /// Format version for this request, sent before both passwords.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the old password.
        /// </summary>
        /// <value>
        /// The old password.
        /// </value>
        public string OldPassword;
        /// <summary>
        /// Gets or sets the new password.
        /// </summary>
        /// <value>
        /// The new password.
        /// </value>
        public string NewPassword;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The old password is written before the new one; both sides depend on that order
            // because the two fields share a type.
            writer.WriteString(OldPassword);
            writer.WriteString(NewPassword);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            OldPassword = reader.ReadString();
            NewPassword = reader.ReadString();
        }
    }
}
