/*
 * Response returning an object's ACL info, a length-prefixed array of calculated permission
 * entries and an owner flag, written and read in that order.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CalculateAclResponseMessage : INetworkMessage
    {
        public byte Version;
        public AclInfo AclInfo;
        public AclEntry[] CalculatedPermissions;
        public bool IsOwner;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SecurityHandlerMessagesSerialization.SerializeAclInfo(AclInfo, writer);

            // The Int32 count tells Deserialize how many entries follow. CalculatedPermissions
            // must be non-null here because its Length is read directly. Example: two entries
            // write 2, then each entry.
            writer.WriteInt32(CalculatedPermissions.Length);
            for (int i = 0; i < CalculatedPermissions.Length; i++)
                SecurityHandlerMessagesSerialization.SerializeAclEntry(CalculatedPermissions[i], writer);

            writer.WriteBool(IsOwner);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            AclInfo = SecurityHandlerMessagesSerialization.DeserializeAclInfo(reader);

            // A count of zero, or any negative value, skips the loop and yields an empty array, so
            // CalculatedPermissions is never null after reading.
            int nPermissions = reader.ReadInt32();

            List<AclEntry> permissions = new List<AclEntry>();
            for (int i = 0; i < nPermissions; i++)
                permissions.Add(SecurityHandlerMessagesSerialization.DeserializeAclEntry(reader));

            CalculatedPermissions = permissions.ToArray();

            IsOwner = reader.ReadBoolean();
        }
    }
}
