/*
 * Returns a single security member or none. A leading byte of 1 marks present and 0 marks absent,
 * and the name and is-group flag follow only when the member is present.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SecurityMemberResponseMessage : INetworkMessage
    {
        public byte Version;
        public SecurityMember SecurityMember;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            if (SecurityMember == null)
            {
                writer.WriteByte(0x00);
                return;
            }

            writer.WriteByte(0x01);

            writer.WriteString(SecurityMember.Name);
            writer.WriteBool(SecurityMember.IsGroup);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            byte securityMemberExists = reader.ReadByte();
            // Any nonzero byte counts as present. On 0 the method returns without assigning, so
            // SecurityMember keeps its prior value, which is null on a new instance.
            if (securityMemberExists == 0x00)
                return;

            SecurityMember = new SecurityMember(
                reader.ReadString(), reader.ReadBoolean());
        }
    }
}
