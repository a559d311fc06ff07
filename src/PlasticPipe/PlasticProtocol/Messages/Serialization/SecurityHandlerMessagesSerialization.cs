/*
 * Converts security-related protocol objects to and from the
 * PlasticBinaryWriter/PlasticBinaryReader byte stream: secured-path lists, ACLs with their entries
 * and inherited ACLs, access tokens, and repository objects prefixed by a one-byte type tag. Each
 * Serialize method has a Deserialize counterpart that must read exactly the fields written, in the
 * same order and widths, because the stream carries no field names. Polymorphic objects go through
 * SerializeObjectInfo or SerializeRepObjectInfo, which write a tag byte that DeserializeObjectInfo
 * and DeserializeRepObjectInfoFromType switch on. Owner SEIDs in lists are sent once in a shared
 * table and referenced by index.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class SecurityHandlerMessagesSerialization
    {
        /// <summary>
        /// Writes the entry count, then each entry through one shared SerializedObjectManager, then
        /// the SEID table that manager was given. The table is written last, so anything added to
        /// seidIndexCache during the loop is included.
        /// </summary>
        public static void SerializeSecuredPathInfoList(
            IList<SecuredPathInfo> pathInfos,
            PlasticBinaryWriter writer)
        {
            // Shared between the manager and the final table write; the reader resolves owners
            // against the array written from it.
            Dictionary<SEID, short> seidIndexCache = new Dictionary<SEID, short>();
            SerializedObjectManager soManager = new SerializedObjectManager(
                seidIndexCache, true, true);

            writer.WriteInt32(pathInfos.Count);
            for (int i = 0; i < pathInfos.Count; i++)
            {
                SerializeSecuredPathInfo(soManager, pathInfos[i], writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidIndexCache, writer);
        }

        /// <summary>
        /// Mirrors SerializeSecuredPathInfoList: reads the count and entries, then the trailing
        /// SEID array, and only then resolves each Owner, because the array comes after all entries
        /// in the stream.
        /// </summary>
        public static IList<SecuredPathInfo> DeserializeSecuredPathInfoList(
            PlasticBinaryReader reader)
        {
            // No SEID cache is passed on the reading side; owners are resolved afterwards in the
            // loop below.
            SerializedObjectManager soManager = new SerializedObjectManager(
                null, true, true);

            int pathInfosCount = reader.ReadInt32();
            List<SecuredPathInfo> pathInfos = new List<SecuredPathInfo>();
            for (int i = 0; i < pathInfosCount; i++)
            {
                pathInfos.Add(DeserializeSecuredPathInfo(soManager, reader));
            }

            var seidCache = SerializeSeids.DeserializeSeidArray(
                reader);

            for (int i = 0; i < pathInfosCount; i++)
            {
                // Entries read with ObjectInfo.UnknownId are stored as null and have no Owner to
                // resolve.
                if (pathInfos[i] == null)
                    continue;

                pathInfos[i].Owner = SerializeSeids.ResolveSeidField(
                    pathInfos[i].Owner, seidCache);
            }

            return pathInfos;
        }

        /// <summary>
        /// Layout: AclId as Int64, tagged creator object, entry count and entries, a bool that is
        /// true when Inheritance is null, then, only when it is not null, a count and each
        /// inherited AclInfo written recursively with this same layout, and finally
        /// bSecuredObjectIsCreator. For example, an ACL whose Inheritance is an empty array writes
        /// false then count 0, which reads back as an empty array rather than null.
        /// </summary>
        public static void SerializeAclInfo(
            AclInfo aclInfo,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt64(aclInfo.AclId);

            SerializeObjectInfo(
                aclInfo.CreatorObject,
                writer);

            writer.WriteInt32(aclInfo.Entries.Length);
            for (int i = 0; i < aclInfo.Entries.Length; i++)
            {
                SerializeAclEntry(
                    aclInfo.Entries[i],
                    writer);
            }

            // The flag means "is null", so the reader must treat true as "no inheritance block
            // follows".
            writer.WriteBool(aclInfo.Inheritance == null);

            if (aclInfo.Inheritance != null)
            {
                writer.WriteInt32(aclInfo.Inheritance.Length);
                for (int i = 0; i < aclInfo.Inheritance.Length; i++)
                {
                    SerializeAclInfo(aclInfo.Inheritance[i], writer);
                }
            }

            writer.WriteBool(aclInfo.bSecuredObjectIsCreator);
        }

        /// <summary>
        /// Reads the layout of SerializeAclInfo, recursing into inherited ACLs; when the null flag
        /// is set, Inheritance is not assigned and keeps whatever the AclInfo constructor gave it.
        /// </summary>
        public static AclInfo DeserializeAclInfo(
            PlasticBinaryReader reader)
        {
            AclInfo aclInfo = new AclInfo();

            aclInfo.AclId = reader.ReadInt64();

            aclInfo.CreatorObject =
                DeserializeObjectInfo(reader);

            int entryCount = reader.ReadInt32();
            List<AclEntry> entries = new List<AclEntry>();
            for (int i = 0; i < entryCount; i++)
            {
                entries.Add(DeserializeAclEntry(reader));
            }
            aclInfo.Entries = entries.ToArray();

            bool isNullInheritance = reader.ReadBoolean();

            if (!isNullInheritance)
            {
                int inheritCount = reader.ReadInt32();
                List<AclInfo> inheritance = new List<AclInfo>();
                for (int i = 0; i < inheritCount; i++)
                {
                    inheritance.Add(DeserializeAclInfo(reader));
                }
                aclInfo.Inheritance = inheritance.ToArray();
            }

            aclInfo.bSecuredObjectIsCreator = reader.ReadBoolean();

            return aclInfo;
        }

        /// <summary>
        /// Writes the SEID followed by the four permission masks as Int32 in the fixed order
        /// Granted, Denied, OverrideGranted, OverrideDenied; DeserializeAclEntry reads them in that
        /// same order.
        /// </summary>
        public static void SerializeAclEntry(
            AclEntry aclEntry,
            PlasticBinaryWriter writer)
        {
            SerializedSecurityObjectManager.SerializeSEID(aclEntry.Seid, writer);

            writer.WriteInt32((int)(aclEntry.Perm.Granted));
            writer.WriteInt32((int)(aclEntry.Perm.Denied));
            writer.WriteInt32((int)(aclEntry.Perm.OverrideGranted));
            writer.WriteInt32((int)(aclEntry.Perm.OverrideDenied));
        }

        public static AclEntry DeserializeAclEntry(
            PlasticBinaryReader reader)
        {
            AclEntry aclEntry = new AclEntry();

            aclEntry.Seid =
                SerializedSecurityObjectManager.DeserializeSEID(reader);

            // Each Int32 is cast back to Permissions with no range check, so the bit pattern
            // written is kept as-is.
            aclEntry.Perm.Granted = (Permissions)reader.ReadInt32();
            aclEntry.Perm.Denied = (Permissions)reader.ReadInt32();
            aclEntry.Perm.OverrideGranted = (Permissions)reader.ReadInt32();
            aclEntry.Perm.OverrideDenied = (Permissions)reader.ReadInt32();

            return aclEntry;
        }

        /// <summary>
        /// Writes a one-byte type tag followed by that type's body, or only ObjectInfo_Null for
        /// null. Checks run in order and the first match wins, so a derived type must be tested
        /// before any base type listed after it. RepObjectInfo and its subtypes go to
        /// SerializeRepObjectInfo, which writes its own tag; any other ObjectInfo type throws
        /// NotImplementedException.
        /// </summary>
        public static void SerializeObjectInfo(
            ObjectInfo objInfo,
            PlasticBinaryWriter writer)
        {
            if (objInfo == null)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_Null);
                return;
            }

            if (objInfo is RepositoryServerInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_RepositoryServerInfo);
                ObjectSerialization.SerializeRepositoryServerInfo(
                    objInfo as RepositoryServerInfo, writer);
                return;
            }

            if (objInfo is RepositoryInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_RepositoryInfo);
                ObjectSerialization.SerializeRepositoryInfo(
                    objInfo as RepositoryInfo, false, writer);
                return;
            }

            if (objInfo is RepObjectInfo)
            {
                SerializeRepObjectInfo((RepObjectInfo)objInfo, writer);
                return;
            }

            if (objInfo is TriggerInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_TriggerInfo);
                TriggerHandlerMessagesSerialization.SerializeTriggerInfo(
                    objInfo as TriggerInfo, writer, false, false);
                return;
            }

            throw new NotImplementedException(string.Format(
                "Can't serialize object {0}", objInfo.GetType().ToString()));
        }

        /// <summary>
        /// Tag-and-body writer for RepObjectInfo subtypes, with the same first-match ordering as
        /// SerializeObjectInfo. An object whose runtime type matches none of the branches falls
        /// through to the ObjectInfo_RepObjectInfo tag and only the base fields, so it reads back
        /// as a plain RepObjectInfo without its subtype's fields.
        /// </summary>
        public static void SerializeRepObjectInfo(
            RepObjectInfo objInfo,
            PlasticBinaryWriter writer)
        {
            if (objInfo == null)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_Null);
                return;
            }

            if (objInfo is BranchInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_BranchInfo);
                ObjectSerialization.SerializeSingleBranchInfo(
                    objInfo as BranchInfo, writer);
                return;
            }

            if (objInfo is ItemInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_ItemInfo);
                ObjectSerialization.SerializeSingleItemInfo(
                    objInfo as ItemInfo, writer);
                return;
            }

            if (objInfo is RevisionInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_RevisionInfo);
                // SerializeHashInfo.Options.None must equal the option the reader passes, or the
                // revision body will not line up.
                ObjectSerialization.SerializeSingleRevisionInfo(
                    objInfo as RevisionInfo,
                    SerializeHashInfo.Options.None,
                    writer);
                return;
            }

            if (objInfo is MarkerInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_MarkerInfo);
                ObjectSerialization.SerializeSingleMarkerInfo(
                    objInfo as MarkerInfo, writer);
                return;
            }

            if (objInfo is LinkInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_LinkInfo);
                ObjectSerialization.SerializeSingleLinkInfo(
                    objInfo as LinkInfo, writer);
                return;
            }

            if (objInfo is LinkRealizationInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_LinkRealizationInfo);
                SerializeSingleLinkRealizationInfo(
                    objInfo as LinkRealizationInfo, writer);
                return;
            }

            if (objInfo is AttributeInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_AttributeInfo);
                ObjectSerialization.SerializeSingleAttributeInfo(
                    objInfo as AttributeInfo, writer);
                return;
            }

            if (objInfo is AttributeRealizationInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_AttributeRealizationInfo);
                SerializeSingleAttributeRealizationInfo(
                    objInfo as AttributeRealizationInfo, writer);
                return;
            }

            if (objInfo is ChangesetInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_ChangesetInfo);
                ObjectSerialization.SerializeSingleChangesetInfo(
                    objInfo as ChangesetInfo,
                    writer);
                return;
            }

            if (objInfo is MoveRealizationInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_MoveRealizationInfo);
                SerializeSingleMoveRealizationInfo(
                    objInfo as MoveRealizationInfo,
                    SerializeHashInfo.Options.None,
                    writer);
                return;
            }

            if (objInfo is ReviewInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_ReviewInfo);
                // These option flags must match those passed to
                // ReviewInfoSerialization.Deserialize in DeserializeRepObjectInfoFromType.
                ReviewInfoSerialization.Serialize(
                    objInfo as ReviewInfo, writer,
                    ReviewInfoSerialization.Options.SerializeFIdAssignee
                        | ReviewInfoSerialization.Options.SerializeAssignee
                        | ReviewInfoSerialization.Options.UseInt32ForTargetType,
                    null);

                return;
            }

            if (objInfo is ReviewCommentInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_ReviewCommentInfo);
                ObjectSerialization.SerializeSingleReviewCommentInfo(
                    objInfo as ReviewCommentInfo,
                    writer);
                return;
            }

            if (objInfo is SecuredPathInfo)
            {
                writer.WriteByte(PlasticProtocolEnum.ObjectInfo_SecuredPathInfo);
                // This tagged form uses ObjectSerialization's single-object writer, not the
                // manager-based SerializeSecuredPathInfo used by the list methods in this class.
                ObjectSerialization.SerializeSingleSecuredPathInfo(
                    objInfo as SecuredPathInfo,
                    writer);
                return;
            }

            writer.WriteByte(PlasticProtocolEnum.ObjectInfo_RepObjectInfo);
            ObjectSerialization.SerializeRepObjectInfoFields(
                objInfo, writer);
        }


        /// <summary>
        /// Reads the tag written by SerializeObjectInfo; the non-repository tags are handled here
        /// and every other tag is passed to DeserializeRepObjectInfoFromType.
        /// </summary>
        public static ObjectInfo DeserializeObjectInfo(PlasticBinaryReader reader)
        {
            byte type = reader.ReadByte();

            switch (type)
            {
                case PlasticProtocolEnum.ObjectInfo_Null:
                    return null;

                case PlasticProtocolEnum.ObjectInfo_RepositoryServerInfo:
                    return ObjectSerialization.DeserializeRepositoryServerInfo(reader);

                case PlasticProtocolEnum.ObjectInfo_RepositoryInfo:
                    return ObjectSerialization.DeserializeRepositoryInfo(
                        false, reader);

                case PlasticProtocolEnum.ObjectInfo_TriggerInfo:
                    return TriggerHandlerMessagesSerialization.DeserializeTriggerInfo(reader, false, false);
            }

            return DeserializeRepObjectInfoFromType(type, reader);
        }

        /// <summary>
        /// Counterpart of SerializeRepObjectInfo: reads the tag and hands it to
        /// DeserializeRepObjectInfoFromType, which covers only the RepObjectInfo tags.
        /// </summary>
        public static RepObjectInfo DeserializeRepObjectInfo(PlasticBinaryReader reader)
        {
            byte type = reader.ReadByte();

            return DeserializeRepObjectInfoFromType(type, reader);
        }

        /// <summary>
        /// Builds the object for an already-read tag. The Null case is repeated here so that
        /// DeserializeRepObjectInfo, which calls this directly, also maps the null tag to null. An
        /// unrecognised tag throws NotImplementedException with the reader positioned just after
        /// the tag.
        /// </summary>
        static RepObjectInfo DeserializeRepObjectInfoFromType(byte type, PlasticBinaryReader reader)
        {
            switch (type)
            {
                case PlasticProtocolEnum.ObjectInfo_Null:
                    return null;

                case PlasticProtocolEnum.ObjectInfo_RepObjectInfo:
                    // Matches the last step of SerializeRepObjectInfo: only the base fields follow
                    // this tag.
                    RepObjectInfo repObjInfo = new RepObjectInfo();

                    ObjectSerialization.DeserializeRepObjectInfoFields(
                        repObjInfo, reader);

                    return repObjInfo;

                case PlasticProtocolEnum.ObjectInfo_BranchInfo:
                    return ObjectSerialization.DeserializeSingleBranchInfo(reader);

                case PlasticProtocolEnum.ObjectInfo_ItemInfo:
                    return ObjectSerialization.DeserializeSingleItemInfo(reader);

                case PlasticProtocolEnum.ObjectInfo_RevisionInfo:
                    return ObjectSerialization.DeserializeSingleRevisionInfo(
                        SerializeHashInfo.Options.None, reader);

                case PlasticProtocolEnum.ObjectInfo_MarkerInfo:
                    return ObjectSerialization.DeserializeSingleMarkerInfo(reader);

                case PlasticProtocolEnum.ObjectInfo_LinkInfo:
                    return ObjectSerialization.DeserializeSingleLinkInfo(reader);

                case PlasticProtocolEnum.ObjectInfo_LinkRealizationInfo:
                    return DeserializeSingleLinkRealizationInfo(reader);

                case PlasticProtocolEnum.ObjectInfo_AttributeInfo:
                    return ObjectSerialization.DeserializeSingleAttributeInfo(reader);

                case PlasticProtocolEnum.ObjectInfo_AttributeRealizationInfo:
                    return DeserializeSingleAttributeRealizationInfo(reader);

                case PlasticProtocolEnum.ObjectInfo_ChangesetInfo:
                    return ObjectSerialization.DeserializeSingleChangesetInfo(
                        reader);

                case PlasticProtocolEnum.ObjectInfo_MoveRealizationInfo:
                    return DeserializeSingleMoveRealizationInfo(
                        SerializeHashInfo.Options.None, reader);

                case PlasticProtocolEnum.ObjectInfo_ReviewInfo:
                    return ReviewInfoSerialization.Deserialize(
                        reader,
                        ReviewInfoSerialization.Options.SerializeFIdAssignee
                            | ReviewInfoSerialization.Options.SerializeAssignee
                            | ReviewInfoSerialization.Options.UseInt32ForTargetType,
                        null);

                case PlasticProtocolEnum.ObjectInfo_ReviewCommentInfo:
                    return ObjectSerialization.DeserializeSingleReviewCommentInfo(
                        reader);

                case PlasticProtocolEnum.ObjectInfo_SecuredPathInfo:
                    return ObjectSerialization.DeserializeSingleSecuredPathInfo(
                        reader);
            }

            throw new NotImplementedException(string.Format(
                "Can't deserialize object of type {0}", type));
        }

        /// <summary>
        /// The manager writes the base fields even for a null pathInfo, and nothing else follows in
        /// that case; the reader stops after the base fields when the id it reads is
        /// ObjectInfo.UnknownId.
        /// </summary>
        internal static void SerializeSecuredPathInfo(
            SerializedObjectManager manager,
            SecuredPathInfo pathInfo,
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(pathInfo, writer);

            if (pathInfo == null)
                return;

            writer.WriteString(pathInfo.Path);

            // A null Tag is written as an empty string, so it reads back as String.Empty rather
            // than null.
            if (String.IsNullOrEmpty(pathInfo.Tag))
            {
                writer.WriteString(String.Empty);
            }
            else
            {
                writer.WriteString(pathInfo.Tag);
            }

            // Branch ids follow as an Int32 count and one Int64 per id.
            writer.WriteInt32(pathInfo.BrIds.Length);
            for (int i = 0; i < pathInfo.BrIds.Length; i++)
            {
                writer.WriteInt64(pathInfo.BrIds[i]);
            }
        }

        /// <summary>
        /// Reads the layout of SerializeSecuredPathInfo with the manager instance shared across the
        /// list; the list method then passes Owner through ResolveSeidField.
        /// </summary>
        internal static SecuredPathInfo DeserializeSecuredPathInfo(
            SerializedObjectManager manager,
            PlasticBinaryReader reader)
        {
            SecuredPathInfo pathInfo = new SecuredPathInfo();

            manager.DeserializeRepObjectInfo(pathInfo, reader);

            if (pathInfo.Id == ObjectInfo.UnknownId)
                return null;

            pathInfo.Path = reader.ReadString();
            pathInfo.Tag = reader.ReadString();

            int brIdsCount = reader.ReadInt32();
            List<long> brIds = new List<long>();
            for (int i = 0; i < brIdsCount; i++)
            {
                brIds.Add(reader.ReadInt64());
            }
            pathInfo.BrIds = brIds.ToArray();

            return pathInfo;
        }

        /// <summary>
        /// Writes the count, then a SEID table built by indexing every Owner before any token is
        /// written, then each token's common fields and its owner's index into that table. The
        /// table precedes the tokens here, so the reader can look up each owner as it goes. A null
        /// or empty list writes just a zero count and no table.
        /// </summary>
        internal static void SerializeAccessTokenInfoList(
            List<AccessTokenInfo> accessTokenInfoList,
            PlasticBinaryWriter writer)
        {
            if (accessTokenInfoList == null || accessTokenInfoList.Count == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(accessTokenInfoList.Count);

            // Two passes are needed because the whole table must be in the stream before the first
            // index that refers to it.
            Dictionary<SEID, short> seidIndexCache = new Dictionary<SEID, short>();
            foreach (var accessTokenInfo in accessTokenInfoList)
            {
                SerializeSeids.IndexSeid(accessTokenInfo.Owner, seidIndexCache);
            }

            SerializeSeids.SerializeSeidIndexCache(seidIndexCache, writer);

            foreach (var accessTokenInfo in accessTokenInfoList)
            {
                SerializeAccessTokenInfoCommonFields(accessTokenInfo, writer);
                SerializeSeids.SerializeSeidIndex(accessTokenInfo.Owner, seidIndexCache, writer);
            }
        }

        /// <summary>
        /// A zero count ends the read with an empty list and no table, so a null list sent by
        /// SerializeAccessTokenInfoList comes back as an empty list.
        /// </summary>
        internal static List<AccessTokenInfo> DeserializeAccessTokenInfoList(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            List<AccessTokenInfo> accessTokenInfoList = new List<AccessTokenInfo>();

            if (count == 0)
                return accessTokenInfoList;

            SEID[] seidCache = SerializeSeids.DeserializeSeidArray(reader);

            for (int i = 0; i < count; i++)
            {
                AccessTokenInfo accessTokenInfo = new AccessTokenInfo();
                DeserializeAccessTokenInfoCommonFields(accessTokenInfo, reader);
                // The owner is read as an index into seidCache, which is why the array is read
                // before the loop.
                accessTokenInfo.Owner = SerializeSeids.DeserializeSeidFromIndex(seidCache, reader);

                accessTokenInfoList.Add(accessTokenInfo);
            }

            return accessTokenInfoList;
        }

        /// <summary>
        /// Single-token form: the owner is written as a full SEID inline instead of an index, since
        /// there is no shared table.
        /// </summary>
        internal static void SerializeSingleAccessTokenInfo(
            AccessTokenInfo accessTokenInfo,
            PlasticBinaryWriter writer)
        {
            SerializeAccessTokenInfoCommonFields(accessTokenInfo, writer);
            SerializedSecurityObjectManager.SerializeSEID(accessTokenInfo.Owner, writer);
        }

        internal static AccessTokenInfo DeserializeSingleAccessTokenInfo(
            PlasticBinaryReader reader)
        {
            AccessTokenInfo accessTokenInfo = new AccessTokenInfo();
            DeserializeAccessTokenInfoCommonFields(accessTokenInfo, reader);
            accessTokenInfo.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);

            return accessTokenInfo;
        }

        /// <summary>
        /// Shared by the list and single forms: GUID id, description, then creation, expiration and
        /// last-use times as Int64 tick counts, read back in this order by
        /// DeserializeAccessTokenInfoCommonFields.
        /// </summary>
        static void SerializeAccessTokenInfoCommonFields(AccessTokenInfo accessTokenInfo,
            PlasticBinaryWriter writer)
        {
            SerializedObjectManager.SerializeGUID(accessTokenInfo.Id, writer);
            writer.WriteString(accessTokenInfo.Description);
            writer.WriteInt64(accessTokenInfo.UtcTimeStamp.Ticks);
            writer.WriteInt64(accessTokenInfo.ExpirationUtcTimeStamp.Ticks);
            writer.WriteInt64(accessTokenInfo.LastUseUtcTimeStamp.Ticks);
        }

        static void DeserializeAccessTokenInfoCommonFields(AccessTokenInfo accessTokenInfo,
            PlasticBinaryReader reader)
        {
            accessTokenInfo.Id = SerializedObjectManager.DeserializeGUID(reader);
            accessTokenInfo.Description = reader.ReadString();
            // Times are rebuilt from ticks with DateTimeKind.Utc; Ticks carries no Kind, so a
            // value that was not UTC when written is relabelled as UTC without conversion.
            accessTokenInfo.UtcTimeStamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            accessTokenInfo.ExpirationUtcTimeStamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            accessTokenInfo.LastUseUtcTimeStamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
        }

        /// <summary>
        /// Base fields are written even for null, and the reader returns null when it then reads
        /// ObjectInfo.UnknownId. SourceObject is written as base fields only, with no type tag, so
        /// the reader rebuilds it as a plain RepObjectInfo whatever its original subtype.
        /// </summary>
        static void SerializeSingleAttributeRealizationInfo(
            AttributeRealizationInfo attReInfo,
            PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepObjectInfoFields(attReInfo, writer);

            if (attReInfo == null)
                return;

            writer.WriteInt64(attReInfo.IdAttribute);
            ObjectSerialization.SerializeRepObjectInfoFields(
                attReInfo.SourceObject, writer);
            writer.WriteString(attReInfo.AttributeName);
            writer.WriteString(attReInfo.Value);
        }

        /// <summary>
        /// A null result means the base fields carried ObjectInfo.UnknownId and no further fields
        /// were read.
        /// </summary>
        static AttributeRealizationInfo DeserializeSingleAttributeRealizationInfo(
            PlasticBinaryReader reader)
        {
            AttributeRealizationInfo attReInfo = new AttributeRealizationInfo();

            ObjectSerialization.DeserializeRepObjectInfoFields(attReInfo, reader);

            if (attReInfo.Id == ObjectInfo.UnknownId)
                return null;

            attReInfo.IdAttribute = reader.ReadInt64();
            attReInfo.SourceObject = new RepObjectInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(attReInfo.SourceObject, reader);
            attReInfo.AttributeName = reader.ReadString();
            attReInfo.Value = reader.ReadString();

            return attReInfo;
        }

        /// <summary>
        /// Base fields come first even for null, as in the attribute case; unlike it, SourceObject
        /// and DestinationObject go through the tagged SerializeRepObjectInfo, so their subtypes
        /// survive and either may be null. A null or empty LinkName is written as an empty string.
        /// </summary>
        static void SerializeSingleLinkRealizationInfo(
            LinkRealizationInfo lnkInfo,
            PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepObjectInfoFields(lnkInfo, writer);

            if (lnkInfo == null)
                return;

            writer.WriteInt64(lnkInfo.IdLink);

            if (string.IsNullOrEmpty(lnkInfo.LinkName))
            {
                writer.WriteString(string.Empty);
            }
            else
            {
                writer.WriteString(lnkInfo.LinkName);
            }

            SerializeRepObjectInfo(lnkInfo.SourceObject, writer);

            SerializeRepObjectInfo(lnkInfo.DestinationObject, writer);
        }

        /// <summary>
        /// Source and destination are each read with DeserializeRepObjectInfo, starting with their
        /// own tag byte.
        /// </summary>
        static LinkRealizationInfo DeserializeSingleLinkRealizationInfo(
            PlasticBinaryReader reader)
        {
            LinkRealizationInfo lnkInfo = new LinkRealizationInfo();

            ObjectSerialization.DeserializeRepObjectInfoFields(lnkInfo, reader);

            if (lnkInfo.Id == ObjectInfo.UnknownId)
                return null;

            lnkInfo.IdLink = reader.ReadInt64();
            lnkInfo.LinkName = reader.ReadString();

            lnkInfo.SourceObject = DeserializeRepObjectInfo(reader);

            lnkInfo.DestinationObject = DeserializeRepObjectInfo(reader);

            return lnkInfo;
        }

        /// <summary>
        /// Base fields, item id, then source directory revision and path, then destination revision
        /// and path; the hash options go to both revision writes and must equal those given to
        /// DeserializeSingleMoveRealizationInfo.
        /// </summary>
        static void SerializeSingleMoveRealizationInfo(
            MoveRealizationInfo mvInfo,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepObjectInfoFields(mvInfo, writer);

            if (mvInfo == null)
                return;

            writer.WriteInt64(mvInfo.ItemId);

            ObjectSerialization.SerializeSingleRevisionInfo(
                mvInfo.SrcDirRev, hashInfoSerializationOptions, writer);

            writer.WriteString(mvInfo.SrcCmPath);

            ObjectSerialization.SerializeSingleRevisionInfo(
                mvInfo.DstDirRev, hashInfoSerializationOptions, writer);

            writer.WriteString(mvInfo.DstCmPath);
        }

        /// <summary>
        /// Reads the layout of SerializeSingleMoveRealizationInfo, returning null when the base
        /// fields carry ObjectInfo.UnknownId.
        /// </summary>
        static MoveRealizationInfo DeserializeSingleMoveRealizationInfo(
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            MoveRealizationInfo mvInfo = new MoveRealizationInfo();

            ObjectSerialization.DeserializeRepObjectInfoFields(mvInfo, reader);

            if (mvInfo.Id == ObjectInfo.UnknownId)
                return null;

            mvInfo.ItemId = reader.ReadInt64();

            mvInfo.SrcDirRev = ObjectSerialization.DeserializeSingleRevisionInfo(
                hashInfoSerializationOptions, reader);

            mvInfo.SrcCmPath = reader.ReadString();

            mvInfo.DstDirRev = ObjectSerialization.DeserializeSingleRevisionInfo(
                hashInfoSerializationOptions, reader);

            mvInfo.DstCmPath = reader.ReadString();

            return mvInfo;
        }
    }
}
