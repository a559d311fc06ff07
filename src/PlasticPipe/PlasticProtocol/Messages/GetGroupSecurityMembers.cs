/*
 * Request listing the members of a named group, with a flag asking for nested group members to be
 * resolved as well.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetGroupSecurityMembers : INetworkMessage
    {
        public byte Version;
        public string GroupName;
        public bool SolveGroupMembersRecursively;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(GroupName);

            writer.WriteBool(SolveGroupMembersRecursively);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            GroupName = reader.ReadString();

            // The recursion flag is the last field and is read after GroupName, as it was written.
            SolveGroupMembersRecursively = reader.ReadBoolean();
        }
    }
}
