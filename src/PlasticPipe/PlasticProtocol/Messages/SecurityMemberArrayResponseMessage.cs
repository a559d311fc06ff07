/*
 * Returns an array of security members after an Int32 count, each member sent as a name string and
 * an is-group flag. Deserialize gathers the items in a List and converts it to an array at the
 * end.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SecurityMemberArrayResponseMessage : INetworkMessage
    {
        public byte Version;
        public SecurityMember[] SecMemberArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            // The length is read from the array, so SecMemberArray must be non-null. An empty
            // array writes 0 and reads back as an empty array.
            writer.WriteInt32(SecMemberArray.Length);

            for (int i = 0; i < SecMemberArray.Length; i++)
            {
                writer.WriteString(SecMemberArray[i].Name);
                writer.WriteBool(SecMemberArray[i].IsGroup);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int secMemberArrayLength = reader.ReadInt32();
            List<SecurityMember> secMemberList = new List<SecurityMember>();

            for (int i = 0; i < secMemberArrayLength; i++)
            {
                // Arguments are evaluated left to right, so the name is read before the flag,
                // matching the write order.
                SecurityMember securityMember = new SecurityMember(
                    reader.ReadString(),
                    reader.ReadBoolean());

                secMemberList.Add(securityMember);
            }

            SecMemberArray = secMemberList.ToArray();
        }
    }
}
