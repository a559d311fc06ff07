using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace Codice.CM.Server.Serialization
{
    /// <summary>
    /// Binary form of the server-only security objects written into replication packages.
    /// An ACL is its creator kind (and object id), its id, its entries and the ids of the ACLs it
    /// inherits from.
    /// </summary>
    public static class SerializedServerObjectManager
    {
        public const byte CREATOR_OTHER = 0;
        public const byte CREATOR_REPOSITORY = 1;
        public const byte CREATOR_REP_OBJECT = 2;

        public static void SerializeACL(Acl acl, PlasticBinaryWriter writer)
        {
            SerializeCreator(acl.CreatorObject, writer);

            writer.WriteInt64(acl.AclId);

            AclEntry[] entries = acl.Entries ?? Array.Empty<AclEntry>();
            writer.WriteInt32(entries.Length);
            foreach (AclEntry entry in entries)
                SecurityHandlerMessagesSerialization.SerializeAclEntry(entry, writer);

            AclInheritanceEntry[] inheritance =
                acl.Inheritance ?? Array.Empty<AclInheritanceEntry>();
            writer.WriteInt32(inheritance.Length);
            foreach (AclInheritanceEntry parent in inheritance)
                writer.WriteInt64(parent.AclId);
        }

        static void SerializeCreator(SOT creator, PlasticBinaryWriter writer)
        {
            SOTRepObject repObject = creator as SOTRepObject;
            if (repObject != null)
            {
                writer.WriteByte(CREATOR_REP_OBJECT);
                writer.WriteInt64(repObject.ObjId);
                return;
            }

            if (creator is SOTRepository)
            {
                writer.WriteByte(CREATOR_REPOSITORY);
                return;
            }

            writer.WriteByte(CREATOR_OTHER);
        }
    }
}
