/*
 * Sets encryption for a server. It sends an optional Server string, the Encryption value as Int16
 * and an optional Password, with each optional string preceded by a flag saying whether it
 * follows.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetServerEncryptionMessage : INetworkMessage
    {
        public byte Version = 1;

        public string Server;

        public EnumCompressionType Encryption;
        public string Password;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteBool(Server != null);

            if (Server != null)
                writer.WriteString(Server);

            // Encryption is typed EnumCompressionType and sent as a 16-bit value, which is cast
            // straight back on read.
            writer.WriteInt16((short)Encryption);

            writer.WriteBool(Password != null);

            if (Password != null)
                writer.WriteString(Password);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            bool bServerSet = reader.ReadBoolean();

            if (bServerSet)
                Server = reader.ReadString();

            Encryption = (EnumCompressionType)reader.ReadInt16();

            // An absent Server or Password leaves the field untouched on read rather than setting
            // it to null.
            bool bPasswordSet = reader.ReadBoolean();

            if (bPasswordSet)
                Password = reader.ReadString();
        }
    }
}
