/*
 * Request that changes the caller's password, sending a version byte and then the old and new
 * passwords as strings.
 */
using Codice.CM.Common.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{

    public class ChangeUserPasswordMessage : INetworkMessage
    {
        public byte Version;
        public string OldPassword;
        public string NewPassword;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(OldPassword);
            writer.WriteString(NewPassword);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // The old password is read before the new one, matching the write order. Swapping them
            // would silently exchange the two values.
            OldPassword = reader.ReadString();
            NewPassword = reader.ReadString();
        }
    }
}
