/*
 * Request resolving a single security member by name. The payload is the version byte followed by
 * one string.
 */
using Codice.CM.Common.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetSecurityMemberFromNameMessage : INetworkMessage
    {
        public byte Version;
        public string Name;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(Name);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // Name is the only field after the version.
            Name = reader.ReadString();
        }
    }
}
