/*
 * Carries an array of security members: Serialize writes the version, a count, then each member's
 * name and group flag, and Deserialize reads them back in that same order into new SecurityMember
 * objects.
 */
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class SecurityMemberArrayResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        /// <summary>
        /// SecurityMember array
        /// </summary>
        public SecurityMember[] SecMemberArray;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The count goes first so Deserialize can size the array before reading entries;
            // SecMemberArray must be non-null, and an empty array writes only a zero count.
            writer.WriteInt(SecMemberArray.Length);

			for (int i=0; i<SecMemberArray.Length; i++)
            {
                writer.WriteString(SecMemberArray[i].Name);
                writer.WriteBool(SecMemberArray[i].IsGroup);
			}
		}

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            int count = reader.ReadInt32();
            SecMemberArray = new SecurityMember[count];

			for (int i=0; i<count; i++)
            {
                // C# evaluates arguments left to right, so the name is read before the group flag,
                // matching the order Serialize writes them.
                SecurityMember secMember = new SecurityMember(
					reader.ReadString(),
                    reader.ReadBoolean());

                SecMemberArray[i] = secMember;
			}
		}
    }
}
