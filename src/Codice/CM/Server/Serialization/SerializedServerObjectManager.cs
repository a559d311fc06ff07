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

        /// <summary>
        /// Reads what SerializeACL wrote. The creators come back as the replicated kinds, since the
        /// object ids they carry belong to the repository the package was written from; a creator
        /// of another kind comes back null.
        /// </summary>
        public static Acl DeserializeACL(PlasticBinaryReader reader)
        {
            Acl acl = new Acl();
            acl.CreatorObject = DeserializeCreator(reader);

            acl.AclId = reader.ReadInt64();

            int entriesCount = reader.ReadInt32();
            acl.Entries = new AclEntry[entriesCount];
            for (int i = 0; i < entriesCount; i++)
                acl.Entries[i] = SecurityHandlerMessagesSerialization.DeserializeAclEntry(reader);

            int inheritanceCount = reader.ReadInt32();
            acl.Inheritance = new AclInheritanceEntry[inheritanceCount];
            for (int i = 0; i < inheritanceCount; i++)
            {
                acl.Inheritance[i] = new AclInheritanceEntry();
                acl.Inheritance[i].AclId = reader.ReadInt64();
            }

            return acl;
        }

        static SOT DeserializeCreator(PlasticBinaryReader reader)
        {
            byte kind = reader.ReadByte();

            if (kind == CREATOR_REP_OBJECT)
                return new SOTReplicatedRepObject(reader.ReadInt64());

            if (kind == CREATOR_REPOSITORY)
                return new SOTReplicatedRepository();

            return null;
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

            SOTReplicatedRepObject replicatedRepObject = creator as SOTReplicatedRepObject;
            if (replicatedRepObject != null)
            {
                writer.WriteByte(CREATOR_REP_OBJECT);
                writer.WriteInt64(replicatedRepObject.ObjId);
                return;
            }

            if (creator is SOTRepository || creator is SOTReplicatedRepository)
            {
                writer.WriteByte(CREATOR_REPOSITORY);
                return;
            }

            writer.WriteByte(CREATOR_OTHER);
        }
    }
}
