/*
 * Carries one optional security member: after the version, a marker byte of 0 means no member and
 * ends the message, while 1 means a name and group flag follow. Deserialize mirrors Serialize and
 * leaves SecurityMember untouched when the marker is 0.
 */
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class SecurityMemberResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        /// <summary>
        /// SecurityMember
        /// </summary>
        public SecurityMember SecurityMember;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A null member writes only the 0 marker, and the early return keeps the name and flag
            // off the wire.
            if (SecurityMember == null)
            {
                writer.WriteByte(0);
                return;
            }

            writer.WriteByte(1);
            writer.WriteString(SecurityMember.Name);
            writer.WriteBool(SecurityMember.IsGroup);
		}

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            byte secMemberExists = reader.ReadByte();

            // Only 0 means absent; any other marker value is read as present.
            if (secMemberExists == 0)
                return;

            // Arguments evaluate left to right, so the name is read before the group flag, as
            // written.
            SecurityMember = new SecurityMember(
				reader.ReadString(),
                reader.ReadBoolean());
        }
    }
}
