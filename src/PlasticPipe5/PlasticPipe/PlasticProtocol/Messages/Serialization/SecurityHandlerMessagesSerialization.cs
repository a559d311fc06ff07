/*
 * Writes and reads security-related objects on the binary protocol stream. These are lists of
 * secured paths, ACLs with their entries and inherited ACLs, and a polymorphic ObjectInfo written
 * as a one-byte type tag followed by that type's own fields. Each Deserialize method must read
 * fields in exactly the order its Serialize counterpart writes them, because the stream carries no
 * field names. Secured-path lists store owners through a shared SEID cache: the entries are
 * written first and the collected SEID table after them, and the reader resolves each owner only
 * after reading that table. Several readers treat a base id of -5 as a null object.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;

using PlasticPipe5.PlasticPipe.PlasticProtocol;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class SecurityHandlerMessagesSerialization
    {
        /// <summary>
        /// Each path's base fields go through a manager that records owner SEIDs in seidsCache
        /// instead of writing them inline. The cache is written once after all entries so the
        /// reader can rebuild the owners from it. Layout: count, entries, SEID table.
        /// </summary>
        public static void SerializeSecuredPathInfoList(
            IList<SecuredPathInfo> pathInfos, PlasticBinaryWriter writer)
        {
            Hashtable seidsCache = new Hashtable();

            SerializedObjectManager manager = new SerializedObjectManager(seidsCache, true, true);

            writer.WriteInt(pathInfos.Count);

            for (int i = 0; i < pathInfos.Count; i++)
            {
                SerializeSecuredPathInfo(
                    manager, pathInfos[i], writer);
            }

            SerializationHelper sh = new SerializationHelper();

            sh.SerializeSEIDHashtable(seidsCache, writer);
        }

        public static IList<SecuredPathInfo> DeserializeSecuredPathInfoList(
            PlasticBinaryReader reader)
        {
            // The read side has no cache, so owners come back as placeholders. The loop below
            // replaces them with real SEIDs from the table that follows the entries.
            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

            int iCount = reader.ReadInt32();

            List<SecuredPathInfo> pathInfos = new List<SecuredPathInfo>();

            for (int i = 0; i < iCount; i++)
            {
                pathInfos.Add(
                    DeserializeSecuredPathInfo(manager, reader));
            }

            SerializationHelper sh = new SerializationHelper();

            // The SEID table follows the last entry, so it can only be read once every entry has
            // been consumed.
            SEID[] cachedSEIDs =
                SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            for (int i = 0; i < iCount; i++)
            {
                // Null entries (base id -5) stay null in the result and have no owner to resolve.
                if (pathInfos[i] == null)
                    continue;

                pathInfos[i].Owner = sh.ResolveSEIDField(
                    pathInfos[i].Owner, cachedSEIDs);
            }

            return pathInfos;
        }

        /// <summary>
        /// Layout: AclId, the tagged creator object, the entry count and entries, then a flag that
        /// is true when Inheritance is null. If that flag is false, an inherited-ACL count follows,
        /// then each inherited ACL written recursively, and last bSecuredObjectIsCreator. Entries
        /// must not be null, because its Length is read.
        /// </summary>
        public static void SerializeAclInfo(
            AclInfo aclInfo, PlasticBinaryWriter writer)
        {
            writer.WriteLong(aclInfo.AclId);
            SerializeObjectInfo(aclInfo.CreatorObject, writer);

            writer.WriteInt(aclInfo.Entries.Length);
            for (int i = 0; i < aclInfo.Entries.Length; i++)
            {
                SerializeAclEntry(aclInfo.Entries[i], writer);
            }

            // The flag marks absence, not presence: true means no inheritance list follows.
            writer.WriteBool(aclInfo.Inheritance == null);
            if (aclInfo.Inheritance != null)
            {
                writer.WriteInt(aclInfo.Inheritance.Length);
                for (int i = 0; i < aclInfo.Inheritance.Length; i++)
                {
                    SerializeAclInfo(aclInfo.Inheritance[i], writer);
                }
            }

            writer.WriteBool(aclInfo.bSecuredObjectIsCreator);
        }

        public static AclInfo DeserializeAclInfo(PlasticBinaryReader reader)
        {
            AclInfo aclInfo = new AclInfo();

            aclInfo.AclId = reader.ReadInt64();
            aclInfo.CreatorObject = DeserializeObjectInfo(reader);

            int iEntryCount = reader.ReadInt32();
            List<AclEntry> entries = new List<AclEntry>();

            for (int i = 0; i < iEntryCount; i++)
            {
                entries.Add(DeserializeAclEntry(reader));
            }

            aclInfo.Entries = entries.ToArray();

            // This reads the writer's "Inheritance is null" flag, so false means a count and
            // inherited ACLs follow. When it is true, Inheritance is never assigned here.
            bool bHasInheritance = reader.ReadBoolean();
            if (!bHasInheritance)
            {
                iEntryCount = reader.ReadInt32();
                List<AclInfo> inheritance = new List<AclInfo>();

                for (int i = 0; i < iEntryCount; i++)
                {
                    // The recursion mirrors the writer, so each inherited ACL carries its own
                    // nested inheritance.
                    inheritance.Add(DeserializeAclInfo(reader));
                }

                aclInfo.Inheritance = inheritance.ToArray();
            }

            aclInfo.bSecuredObjectIsCreator = reader.ReadBoolean();

            return aclInfo;
        }

        public static void SerializeAclEntry(
            AclEntry aclEntry, PlasticBinaryWriter writer)
        {
            // An entry is its SEID written inline, then the four permission masks as ints in the
            // order granted, denied, override granted, override denied.
            SerializedSecurityObjectManager.SerializeSEID(aclEntry.Seid, writer);
            writer.WriteInt((int)aclEntry.Perm.Granted);
            writer.WriteInt((int)aclEntry.Perm.Denied);
            writer.WriteInt((int)aclEntry.Perm.OverrideGranted);
            writer.WriteInt((int)aclEntry.Perm.OverrideDenied);
        }

        public static AclEntry DeserializeAclEntry(PlasticBinaryReader reader)
        {
            AclEntry aclEntry = new AclEntry();

            aclEntry.Seid = SerializedSecurityObjectManager.DeserializeSEID(reader);
            // The masks are cast back from the ints in the order they were written. Swapping two
            // of these lines would silently swap permissions.
            aclEntry.Perm.Granted = (Permissions)reader.ReadInt32();
            aclEntry.Perm.Denied = (Permissions)reader.ReadInt32();
            aclEntry.Perm.OverrideGranted = (Permissions)reader.ReadInt32();
            aclEntry.Perm.OverrideDenied = (Permissions)reader.ReadInt32();

            return aclEntry;
        }

        /// <summary>
        /// The manager writes the base fields, including for a null path, so the path-specific
        /// fields follow only for a non-null path. A null or empty Tag is written as an empty
        /// string, so it reads back as empty, never null. BrIds must not be null.
        /// </summary>
        internal static void SerializeSecuredPathInfo(
            SerializedObjectManager manager, SecuredPathInfo pathInfo,
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(pathInfo, writer);

            if (pathInfo == null)
                return;

            writer.WriteString(pathInfo.Path);

            if (string.IsNullOrEmpty(pathInfo.Tag))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(pathInfo.Tag);

            writer.WriteInt(pathInfo.BrIds.Length);
            for (int i=0; i<pathInfo.BrIds.Length; i++)
            {
                writer.WriteLong(pathInfo.BrIds[i]);
            }
        }

        internal static SecuredPathInfo DeserializeSecuredPathInfo(
            SerializedObjectManager manager, PlasticBinaryReader reader)
        {
            SecuredPathInfo pathInfo = new SecuredPathInfo();

            // The manager fills the base fields. An id of -5 marks a null entry with no further
            // fields, so returning here keeps the stream aligned for the next entry.
            manager.DeserializeRepObjectInfo(pathInfo, reader);

            if (pathInfo.Id == -5L)
                return null;

            pathInfo.Path = reader.ReadString();
            pathInfo.Tag = reader.ReadString();

            int iBrCount = reader.ReadInt32();
            List<long> brIds = new List<long>();

            for(int i=0; i<iBrCount; i++)
            {
                brIds.Add(reader.ReadInt64());
            }

            pathInfo.BrIds = brIds.ToArray();

            return pathInfo;
        }


        /// <summary>
        /// Writes one tag byte, then the object's fields; each tag must match its case in
        /// DeserializeObjectInfo. The checks run top down and the first matching type wins, so the
        /// general RepObjectInfo test (tag 0) sits below the specific types. A type that matches
        /// none of the checks throws NotImplementedException.
        /// </summary>
        public static void SerializeObjectInfo(
            ObjectInfo objInfo, PlasticBinaryWriter writer)
        {
            // A null object is only the tag 255, with no payload.
            if (objInfo == null)
            {
                writer.WriteByte(255);
                return;
            }

            if (objInfo as RepositoryServerInfo != null)
            {
                writer.WriteByte(254);
                ObjectSerialization.SerializeRepositoryServerInfo(
                    objInfo as RepositoryServerInfo, writer);
                return;
            }

            if (objInfo as RepositoryInfo != null)
            {
                writer.WriteByte(17);
                ObjectSerialization.SerializeRepositoryInfo(
                    objInfo as RepositoryInfo,
                    writer);
                return;
            }

            if (objInfo as BranchInfo != null)
            {
                writer.WriteByte(1);
                ObjectSerialization.SerializeSingleBranchInfo(
                    objInfo as BranchInfo,
                    writer);
                return;
            }

            if (objInfo as ItemInfo != null)
            {
                writer.WriteByte(2);
                ObjectSerialization.SerializeSingleItemInfo(
                    objInfo as ItemInfo,
                    writer);
                return;
            }

            if (objInfo as RevisionInfo != null)
            {
                writer.WriteByte(3);
                ObjectSerialization.SerializeSingleRevisionInfo(
                    objInfo as RevisionInfo,
                    writer);
                return;
            }

            if (objInfo as MarkerInfo != null)
            {
                writer.WriteByte(8);
                ObjectSerialization.SerializeSingleMarkerInfo(
                    objInfo as MarkerInfo,
                    writer);
                return;
            }

            if (objInfo as LinkInfo != null)
            {
                writer.WriteByte(9);
                ObjectSerialization.SerializeSingleLinkInfo(
                    objInfo as LinkInfo,
                    writer);
                return;
            }

            if (objInfo as LinkRealizationInfo != null)
            {
                writer.WriteByte(10);
                SerializeSingleLinkRealizationInfo(
                    objInfo as LinkRealizationInfo,
                    writer);
                return;
            }

            if (objInfo as AttributeInfo != null)
            {
                writer.WriteByte(11);
                ObjectSerialization.SerializeSingleAttributeInfo(
                    objInfo as AttributeInfo,
                    writer);
                return;
            }

            if (objInfo as AttributeRealizationInfo != null)
            {
                writer.WriteByte(14);
                SerializeSingleAttributeRealizationInfo(
                    objInfo as AttributeRealizationInfo,
                    writer);
                return;
            }

            if (objInfo as ChangesetInfo != null)
            {
                writer.WriteByte(15);
                ObjectSerialization.SerializeSingleChangesetInfo(
                    objInfo as ChangesetInfo,
                    writer);
                return;
            }

            if (objInfo as MoveRealizationInfo != null)
            {
                writer.WriteByte(16);
                SerializeSingleMoveRealizationInfo(
                    objInfo as MoveRealizationInfo,
                    writer);
                return;
            }

            if (objInfo as ReviewInfo != null)
            {
                writer.WriteByte(18);
                ObjectSerialization.SerializeSingleReviewInfo(
                    objInfo as ReviewInfo,
                    writer);
                return;
            }

            if (objInfo as ReviewCommentInfo != null)
            {
                writer.WriteByte(19);
                ObjectSerialization.SerializeSingleReviewCommentInfo(
                    objInfo as ReviewCommentInfo,
                    writer);
                return;
            }

            if (objInfo as SecuredPathInfo != null)
            {
                writer.WriteByte(20);
                ObjectSerialization.SerializeSingleSecuredPathInfo(
                    objInfo as SecuredPathInfo,
                    writer);
                return;
            }

            // Catch-all for any other RepObjectInfo. Only its base fields are written, so it reads
            // back as a plain RepObjectInfo.
            if (objInfo as RepObjectInfo != null)
            {
                writer.WriteByte(0);
                ObjectSerialization.SerializeRepObjectInfoFields(
                    objInfo as RepObjectInfo,
                    writer);
                return;
            }

            // TriggerInfo is tested after RepObjectInfo, so it gets tag 253 only when it matches
            // none of the checks above.
            if (objInfo as TriggerInfo != null)
            {
                writer.WriteByte(253);
                TriggerHandlerMessagesSerialization.SerializeTriggerInfo(
                    objInfo as TriggerInfo, writer);
                return;
            }

            throw new NotImplementedException(string.Format(
                "Can't serialize object {0}", objInfo.GetType().ToString()));
        }

        /// <summary>
        /// Reads the tag byte and dispatches to the matching reader. An unknown tag throws
        /// NotImplementedException carrying the byte value, with the stream already past the tag.
        /// </summary>
        public static ObjectInfo DeserializeObjectInfo(
            PlasticBinaryReader reader)
        {
            byte type = reader.ReadByte();

            switch (type)
            {
                case 255:
                    return null;

                case 254:
                    return ObjectSerialization.DeserializeRepositoryServerInfo(reader);

                case 17:
                    return ObjectSerialization.DeserializeRepositoryInfo(reader);

                // Tag 0 builds a bare RepObjectInfo and fills only its base fields, matching the
                // writer's catch-all branch.
                case 0:
                    RepObjectInfo objInfo = new RepObjectInfo();
                    ObjectSerialization.DeserializeRepObjectInfoFields(
                        objInfo, reader);
                    return objInfo;

                case 1:
                    return ObjectSerialization.DeserializeSingleBranchInfo(reader);

                case 2:
                    return ObjectSerialization.DeserializeSingleItemInfo(reader);

                case 3:
                    return ObjectSerialization.DeserializeSingleRevisionInfo(reader);

                case 8:
                    return ObjectSerialization.DeserializeSingleMarkerInfo(reader);

                case 9:
                    return ObjectSerialization.DeserializeSingleLinkInfo(reader);

                case 10:
                    return DeserializeSingleLinkRealizationInfo(reader);

                case 11:
                    return ObjectSerialization.DeserializeSingleAttributeInfo(reader);

                case 14:
                    return DeserializeSingleAttributeRealizationInfo(reader);

                case 15:
                    return ObjectSerialization.DeserializeSingleChangesetInfo(reader);

                case 16:
                    return DeserializeSingleMoveRealizationInfo(reader);

                case 18:
                    return ObjectSerialization.DeserializeSingleReviewInfo(reader);

                case 19:
                    return ObjectSerialization.DeserializeSingleReviewCommentInfo(reader);

                case 20:
                    return ObjectSerialization.DeserializeSingleSecuredPathInfo(reader);

                case 253:
                    return TriggerHandlerMessagesSerialization.DeserializeTriggerInfo(reader);

                default:
                    throw new NotImplementedException(string.Format(
                        "Can't deserialize object of type {0}", type));
            }
        }

        /// <summary>
        /// Layout: base fields, then, for a non-null object only, IdAttribute, the source object's
        /// base fields with no tag, the attribute name and the value.
        /// </summary>
        private static void SerializeSingleAttributeRealizationInfo(
            AttributeRealizationInfo attReInfo, PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepObjectInfoFields(attReInfo, writer);

            if (attReInfo == null)
                return;

            writer.WriteLong(attReInfo.IdAttribute);
            ObjectSerialization.SerializeRepObjectInfoFields(
                attReInfo.SourceObject, writer);
            writer.WriteString(attReInfo.AttributeName);
            writer.WriteString(attReInfo.Value);
        }

        private static AttributeRealizationInfo DeserializeSingleAttributeRealizationInfo(
            PlasticBinaryReader reader)
        {
            AttributeRealizationInfo attReInfo = new AttributeRealizationInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(attReInfo, reader);

            // An id of -5 means the writer stopped after the base fields, so nothing more is read.
            if (attReInfo.Id == -5L)
                return null;

            attReInfo.IdAttribute = reader.ReadInt64();
            // The source was written without a type tag, so it always comes back as a plain
            // RepObjectInfo, whatever its type was when written.
            attReInfo.SourceObject = new RepObjectInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(
                attReInfo.SourceObject, reader);
            attReInfo.AttributeName = reader.ReadString();
            attReInfo.Value = reader.ReadString();

            return attReInfo;
        }

        /// <summary>
        /// Unlike the attribute realization, source and destination go through SerializeObjectInfo
        /// with a tag, so their concrete types survive the round trip. A null or empty LinkName is
        /// written as an empty string.
        /// </summary>
        private static void SerializeSingleLinkRealizationInfo(
            LinkRealizationInfo lnkInfo, PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepObjectInfoFields(lnkInfo, writer);

            if (lnkInfo == null)
                return;

            writer.WriteLong(lnkInfo.IdLink);

            if (string.IsNullOrEmpty(lnkInfo.LinkName))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(lnkInfo.LinkName);

            SerializeObjectInfo(lnkInfo.SourceObject, writer);
            SerializeObjectInfo(lnkInfo.DestinationObject, writer);
        }

        private static LinkRealizationInfo DeserializeSingleLinkRealizationInfo(
            PlasticBinaryReader reader)
        {
            LinkRealizationInfo lnkInfo = new LinkRealizationInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(lnkInfo, reader);

            if (lnkInfo.Id == -5L)
                return null;

            lnkInfo.IdLink = reader.ReadInt64();
            lnkInfo.LinkName = reader.ReadString();
            // The cast needs each tagged object to be a RepObjectInfo or null; any other type read
            // here throws InvalidCastException.
            lnkInfo.SourceObject = (RepObjectInfo)DeserializeObjectInfo(reader);
            lnkInfo.DestinationObject = (RepObjectInfo)DeserializeObjectInfo(reader);

            return lnkInfo;
        }

        /// <summary>
        /// Layout: base fields, ItemId, source directory revision, source path, destination
        /// directory revision, destination path. Both revisions go through the single-revision
        /// writer without a tag.
        /// </summary>
        private static void SerializeSingleMoveRealizationInfo(
            MoveRealizationInfo mvInfo, PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepObjectInfoFields(mvInfo, writer);

            if (mvInfo == null)
                return;

            writer.WriteLong(mvInfo.ItemId);
            ObjectSerialization.SerializeSingleRevisionInfo(
                mvInfo.SrcDirRev, writer);
            writer.WriteString(mvInfo.SrcCmPath);
            ObjectSerialization.SerializeSingleRevisionInfo(
                mvInfo.DstDirRev, writer);
            writer.WriteString(mvInfo.DstCmPath);
        }

        private static MoveRealizationInfo DeserializeSingleMoveRealizationInfo(
            PlasticBinaryReader reader)
        {
            MoveRealizationInfo mvInfo = new MoveRealizationInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(mvInfo, reader);

            if (mvInfo.Id == -5L)
                return null;

            mvInfo.ItemId = reader.ReadInt64();
            mvInfo.SrcDirRev = ObjectSerialization.DeserializeSingleRevisionInfo(reader);
            mvInfo.SrcCmPath = reader.ReadString();
            mvInfo.DstDirRev = ObjectSerialization.DeserializeSingleRevisionInfo(reader);
            mvInfo.DstCmPath = reader.ReadString();

            return mvInfo;
        }
    }
}
