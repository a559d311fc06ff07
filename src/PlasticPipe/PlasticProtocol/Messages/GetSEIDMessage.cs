/*
 * Request that obtains a SEID from user credentials, sent as a version byte followed by the user
 * and password strings.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{

    public class GetSEIDMessage : INetworkMessage
    {
        public byte Version;
        public string User;
        public string Password;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(User);
            writer.WriteString(Password);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Reading goes through the zero-or-one version check. Both versions read the same two
            // strings here, so the layout does not depend on the version.
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            User = reader.ReadString();
            Password = reader.ReadString();
        }
    }
}
