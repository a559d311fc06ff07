/*
 * Converts repository objects to and from the binary stream used by PlasticBinaryWriter and
 * PlasticBinaryReader. Each Serialize method has a Deserialize partner that must read the same
 * fields in the same order, or every later field in the stream is misread. Single-object methods
 * begin with the shared RepObjectInfo fields and mark a null object by writing NULL_OBJECT_ID as
 * its Id, which the reader checks before reading anything else. Most array methods write an Int32
 * count, then each element through one SerializedObjectManager, then the SEID dictionary that
 * manager was built with. Their readers take the trailing owners array after all elements and use
 * it to resolve each element's Owner.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;
using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class ObjectSerialization
    {
        /// <summary>
        /// Sentinel Id that marks a null object. Each single-object reader stops after reading it
        /// and returns null, so an object whose real Id equalled this value would also read back as
        /// null.
        /// </summary>
        const long NULL_OBJECT_ID = -5;

        /// <summary>
        /// Writes the server name and then the owner as a full SEID.
        /// DeserializeRepositoryServerInfo reads them back in that same order.
        /// </summary>
        internal static void SerializeRepositoryServerInfo(
            RepositoryServerInfo repServerInfo,
            PlasticBinaryWriter writer)
        {
            writer.WriteString(repServerInfo.ServerName);
            SerializedSecurityObjectManager.SerializeSEID(
                repServerInfo.Owner, writer);
        }

        /// <summary>
        /// Mirrors SerializeRepositoryServerInfo: the name first, then the SEID.
        /// </summary>
        internal static RepositoryServerInfo DeserializeRepositoryServerInfo(
            PlasticBinaryReader reader)
        {
            RepositoryServerInfo result = new RepositoryServerInfo();

            result.ServerName = reader.ReadString();
            result.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);

            return result;
        }

        /// <summary>
        /// Writes the owner as a full SEID ahead of the shared repository fields.
        /// bSerializeRepositoryType must equal the flag the reader passes to
        /// DeserializeRepositoryInfo, because the type byte is only present when it is true.
        /// </summary>
        internal static void SerializeRepositoryInfo(
            RepositoryInfo repInfo,
            bool bSerializeRepositoryType,
            PlasticBinaryWriter writer)
        {
            SerializedSecurityObjectManager.SerializeSEID(repInfo.Owner, writer);

            SerializeRepositoryInfoWithoutOwner(
                repInfo, bSerializeRepositoryType, writer);
        }

        /// <summary>
        /// Writes the owner through the seidIndex dictionary supplied by the caller rather than as
        /// a full SEID. The type byte is always included. The matching reader is
        /// DeserializeRepositoryInfoWithSeidIndex, which looks the owner up in an SEID array.
        /// </summary>
        internal static void SerializeRepositoryInfoWithSeidIndex(
            RepositoryInfo repInfo,
            Dictionary<SEID, short> seidIndex,
            PlasticBinaryWriter writer)
        {
            SerializeSeids.SerializeSeidIndex(
                repInfo.Owner, seidIndex, writer);

            SerializeRepositoryInfoWithoutOwner(repInfo, true, writer);
        }

        /// <summary>
        /// Reads the full owner SEID first and passes it in, because the shared reader only handles
        /// the fields after the owner.
        /// </summary>
        internal static RepositoryInfo DeserializeRepositoryInfo(
            bool bDeserializeRepositoryType,
            PlasticBinaryReader reader)
        {
            SEID owner = SerializedSecurityObjectManager.DeserializeSEID(reader);

            return DeserializeRepositoryInfoWithoutOwner(
                owner, bDeserializeRepositoryType, reader);
        }

        /// <summary>
        /// Resolves the owner against ownersIndex and then reads the rest with the type byte always
        /// expected, matching SerializeRepositoryInfoWithSeidIndex.
        /// </summary>
        internal static RepositoryInfo DeserializeRepositoryInfoWithSeidIndex(
            SEID[] ownersIndex,
            PlasticBinaryReader reader)
        {
            SEID owner = SerializeSeids.DeserializeSeidFromIndex(
                ownersIndex, reader);

            return DeserializeRepositoryInfoWithoutOwner(
                owner, true, reader);
        }

        internal static void SerializeLinkInfoArray(
            LinkInfo[] lnkInfos,
            PlasticBinaryWriter writer)
        {
            // The manager is built around seidIndex, and this same dictionary is written after the
            // elements. It therefore has to exist before any element is serialized.
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(
                seidIndex, true, true);

            // Null and empty input both write a bare zero count with no trailing SEID index.
            // DeserializeLinkInfoArray returns at a zero count before reading owners, so both
            // sides stay aligned.
            if (lnkInfos == null || lnkInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(lnkInfos.Length);

            for (int i = 0; i < lnkInfos.Length; i++)
            {
                manager.SerializeLinkInfo(lnkInfos[i], writer);
            }
            
            // Written after every element, because the reader needs all elements read before it
            // reads the owners array and resolves their Owner fields.
            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);
        }

        internal static LinkInfo[] DeserializeLinkInfoArray(
            PlasticBinaryReader reader)
        {
            // ReadArrayLength rejects a negative count before any allocation or loop.
            int length = ReadArrayLength(reader);

            if (length == 0)
            {
                return new LinkInfo[0];
            }

            List<LinkInfo> result = new List<LinkInfo>();
            // The reader builds its own manager with a fresh dictionary. Owner values read with
            // each element are resolved below against the trailing owners array.
            SerializedObjectManager manager = new SerializedObjectManager(
                new Dictionary<SEID, short>(), true, true);

            for (int i = 0; i < length; i++)
            {
                // The as cast gives null for a null or non-LinkInfo result. Such slots are kept so
                // positions match the writer, and they are skipped during owner resolution.
                result.Add(manager.DeserializeLinkInfo(reader) as LinkInfo);
            }

            // Read only after all elements, matching where the writer put the SEID index.
            SEID[] owners = SerializeSeids.DeserializeSeidArray(reader);

            for (int i = 0; i < result.Count; i++)
            {
                if (result[i] == null)
                    continue;

                result[i].Owner = SerializeSeids.ResolveSeidField(
                    result[i].Owner, owners);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Layout is an Int32 count, a GUID flag, each branch from the manager optionally followed
        /// by its GUID, and then the SEID index. For example, with bSerializeGuid true and three
        /// branches where the second is null, the stream holds 3, true, branch0, guid0, the
        /// manager's entry for the null branch with no GUID, branch2, guid2, and then the index.
        /// </summary>
        internal static void SerializeBranchInfoArray(
            BranchInfo[] branchInfos,
            PlasticBinaryWriter writer,
            bool bSerializeGuid)
        {
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(
                seidIndex, true, true);

            // Null and empty arrays write only a zero count. The GUID flag and the SEID index are
            // left out, and the reader stops at a zero count before it would read them.
            if (branchInfos == null)
            {
                writer.WriteInt32(0);
                return;
            }

            int length = branchInfos.Length;

            if (length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(length);
            // Sent once for the whole array, so the reader knows whether each non-null branch is
            // followed by a GUID.
            writer.WriteBool(bSerializeGuid);

            for (int i = 0; i < length; i++)
            {
                manager.SerializeBranchInfo(branchInfos[i], writer);

                if (!bSerializeGuid)
                    continue;

                // A null element gets no GUID. DeserializeBranchInfoArray skips the GUID read for
                // a null element in the same way, which keeps the stream aligned.
                if (branchInfos[i] == null)
                    continue;

                SerializedObjectManager.SerializeGUID(
                    branchInfos[i].GUID, writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);
        }

        internal static BranchInfo[] DeserializeBranchInfoArray(
            PlasticBinaryReader reader)
        {
            int length = ReadArrayLength(reader);

            if (length == 0)
            {
                return new BranchInfo[0];
            }

            // Only present when the count is non-zero, matching the writer's early return.
            bool bDeserializeGuid = reader.ReadBoolean();

            List<BranchInfo> result = new List<BranchInfo>();
            SerializedObjectManager manager = new SerializedObjectManager(
                new Dictionary<SEID, short>(), true, true);

            for (int i = 0; i < length; i++)
            {
                BranchInfo brInfo = manager.DeserializeBranchInfo(reader) as BranchInfo;
                result.Add(brInfo);

                if (!bDeserializeGuid)
                    continue;

                if (brInfo == null)
                    continue;

                brInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);
            }

            // Read after the loop, once every element and its optional GUID have been consumed.
            SEID[] owners = SerializeSeids.DeserializeSeidArray(reader);

            foreach (BranchInfo brInfo in result)
            {
                if (brInfo == null)
                    continue;

                brInfo.Owner = SerializeSeids.ResolveSeidField(
                    brInfo.Owner, owners);
            }
            return result.ToArray();
        }

        internal static void SerializeAttributeRealizationInfoArray(
            AttributeRealizationInfo[] attInfos,
            PlasticBinaryWriter writer)
        {
            // The output for null or empty input is the same bare zero count as for links and
            // branches. Here the manager is only created after this check.
            if (attInfos == null || attInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(attInfos.Length);

            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(
                seidIndex, true, true);

            // Each realization and its SourceObject are written through this one manager. The
            // reader resolves both owners against the single trailing owners array.
            foreach (AttributeRealizationInfo att in attInfos)
            {
                SerializeAttributeRealizationInfo(manager, att, writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);
        }

        internal static AttributeRealizationInfo[] DeserializeAttributeRealizationInfoArray(
            PlasticBinaryReader reader)
        {
            // A zero count returns before the manager is built or the owners array is read,
            // mirroring the writer's early return.
            int length = ReadArrayLength(reader);

            if (length == 0)
            {
                return new AttributeRealizationInfo[0];
            }

            List<AttributeRealizationInfo> result = new List<AttributeRealizationInfo>();
            SerializedObjectManager manager = new SerializedObjectManager(
                new Dictionary<SEID, short>(), true, true);

            for (int i = 0; i < length; i++)
            {
                result.Add(DeserializeAttributeRealizationInfo(manager, reader));
            }

            SEID[] owners = SerializeSeids.DeserializeSeidArray(reader);

            // Null entries come from the sentinel Id and are skipped.
            foreach (AttributeRealizationInfo att in result)
            {
                if (att == null)
                    continue;

                att.Owner = SerializeSeids.ResolveSeidField(
                    att.Owner, owners);
                // For every non-null entry, DeserializeAttributeRealizationInfo has already set
                // SourceObject to a new RepObjectInfo, so this access applies to each one that
                // passes the null check.
                att.SourceObject.Owner = SerializeSeids.ResolveSeidField(
                    att.SourceObject.Owner, owners);
            }

            return result.ToArray();
        }

        /// <summary>
        /// No SEID index follows this array. Each element carries its own fields, and
        /// SerializeReplicationSourceInfo writes a null element as the sentinel Id.
        /// </summary>
        internal static void SerializeReplicationSourceInfoArray(
            ReplicationSourceInfo[] repSrcInfos,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt32(repSrcInfos.Length);

            for (int i = 0; i < repSrcInfos.Length; i++)
            {
                SerializeReplicationSourceInfo(repSrcInfos[i], writer);
            }
        }

        internal static ReplicationSourceInfo[] DeserializeReplicationSourceInfoArray(
            PlasticBinaryReader reader)
        {
            // A zero count gives an empty array through the loop. Null elements stay as null
            // entries in the result.
            int length = ReadArrayLength(reader);

            List<ReplicationSourceInfo> result = new List<ReplicationSourceInfo>();

            for (int i = 0; i < length; i++)
            {
                result.Add(DeserializeReplicationSourceInfo(reader));
            }

            return result.ToArray();
        }

        internal static void SerializeChangesetInfoArray(
            ChangesetInfo[] csetInfos,
            PlasticBinaryWriter writer)
        {
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(
                seidIndex, true, true);

            // There is no empty shortcut here. A zero-length array still writes the count followed
            // by the SEID index, and DeserializeChangesetInfoArray reads the owners array even
            // when the count is zero.
            writer.WriteInt32(csetInfos.Length);

            for (int i = 0; i < csetInfos.Length; i++)
            {
                manager.SerializeChangesetInfo(csetInfos[i], writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);
        }

        internal static ChangesetInfo[] DeserializeChangesetInfoArray(
            PlasticBinaryReader reader)
        {
            int length = ReadArrayLength(reader);
            List<ChangesetInfo> result = new List<ChangesetInfo>();
            // The reader passes null where the writer passes a dictionary. Owners are resolved
            // afterwards from the trailing array instead.
            SerializedObjectManager manager = new SerializedObjectManager(
                null, true, true);

            for (int i = 0; i < length; i++)
            {
                result.Add(manager.DeserializeChangesetInfo(reader) as ChangesetInfo);
            }

            SEID[] owners = SerializeSeids.DeserializeSeidArray(reader);

            for (int i = 0; i < result.Count; i++)
            {
                if (result[i] == null)
                    continue;

                result[i].Owner = SerializeSeids.ResolveSeidField(
                    result[i].Owner, owners);
            }

            return result.ToArray();
        }

        /// <summary>
        /// The shared fields go first. For a null revision only the sentinel Id is written and the
        /// revision-specific fields are omitted.
        /// </summary>
        internal static void SerializeSingleRevisionInfo(
            RevisionInfo revInfo,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(revInfo, writer);

            if (revInfo == null)
                return;

            writer.WriteInt64(revInfo.BranchId);
            writer.WriteInt64(revInfo.Changeset);
            // The same Options value must be given to DeserializeSingleRevisionInfo, since it
            // governs how the hash is laid out in the stream.
            SerializeHashInfo.Serialize(revInfo.Hash, hashInfoSerializationOptions, writer);
            writer.WriteInt64(revInfo.ItemId);
            writer.WriteInt64(revInfo.ParentId);
            writer.WriteInt64(revInfo.Size);
            // Type is sent as 16 bits and cast back to EnumRevisionType on read.
            writer.WriteInt16((short)revInfo.Type);
        }

        internal static RevisionInfo DeserializeSingleRevisionInfo(
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            // The object is created before the Id is known. If the Id is the sentinel, the object
            // is discarded, null is returned and no further bytes are consumed.
            RevisionInfo result = new RevisionInfo();
            DeserializeRepObjectInfoFields(result, reader);

            if (result.Id == NULL_OBJECT_ID)
                return null;

            result.BranchId = reader.ReadInt64();
            result.Changeset = reader.ReadInt64();
            result.Hash = SerializeHashInfo.Deserialize(hashInfoSerializationOptions, reader);
            result.ItemId = reader.ReadInt64();
            result.ParentId = reader.ReadInt64();
            result.Size = reader.ReadInt64();
            result.Type = (EnumRevisionType)reader.ReadInt16();

            return result;
        }

        /// <summary>
        /// Common prefix of every single-object layout: Id, RepId, comment, GUID, timestamp ticks
        /// and owner SEID. A null object writes only the sentinel, so the reader can stop after one
        /// Int64.
        /// </summary>
        internal static void SerializeRepObjectInfoFields(
            RepObjectInfo repObjInfo,
            PlasticBinaryWriter writer)
        {
            if (repObjInfo == null)
            {
                writer.WriteInt64(NULL_OBJECT_ID);
                return;
            }

            writer.WriteInt64(repObjInfo.Id);
            SerializedObjectManager.SerializeRepId(repObjInfo.RepId, writer);

            // A null comment goes out as an empty string, so after a round trip Comment is empty
            // rather than null.
            if (repObjInfo.Comment == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(repObjInfo.Comment);

            SerializedObjectManager.SerializeGUID(repObjInfo.GUID, writer);
            // Only the ticks are sent. The reader rebuilds the value with new DateTime(ticks),
            // which gives DateTimeKind.Unspecified, so the Kind is not carried across.
            writer.WriteInt64(repObjInfo.UtcTimeStamp.Ticks);
            SerializedSecurityObjectManager.SerializeSEID(repObjInfo.Owner, writer);
        }

        /// <summary>
        /// Fills an object supplied by the caller, so each Single reader can create its own subtype
        /// and then read its extra fields. When the sentinel is read only Id is set, and the caller
        /// must check Id and return before reading further.
        /// </summary>
        internal static void DeserializeRepObjectInfoFields(
            RepObjectInfo repObjInfo,
            PlasticBinaryReader reader)
        {
            repObjInfo.Id = reader.ReadInt64();

            if (repObjInfo.Id == NULL_OBJECT_ID)
                return;

            repObjInfo.RepId = SerializedObjectManager.DeserializeRepId(reader);
            repObjInfo.Comment = reader.ReadString();
            repObjInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);
            repObjInfo.UtcTimeStamp = new DateTime(reader.ReadInt64());
            repObjInfo.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }

        /// <summary>
        /// After the shared prefix come the branch, root revision, changeset number and parent as
        /// Int64, followed by the completion flag.
        /// </summary>
        internal static void SerializeSingleChangesetInfo(
            ChangesetInfo csetInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(csetInfo, writer);

            if (csetInfo == null)
                return;

            writer.WriteInt64(csetInfo.BranchId);
            writer.WriteInt64(csetInfo.RootRevId);
            writer.WriteInt64(csetInfo.ChangesetId);
            writer.WriteInt64(csetInfo.ParentId);
            writer.WriteBool(csetInfo.bIsComplete);
        }

        /// <summary>
        /// Reads the changeset fields in exactly the writer's order, after the sentinel check.
        /// </summary>
        internal static ChangesetInfo DeserializeSingleChangesetInfo(PlasticBinaryReader reader)
        {
            ChangesetInfo result = new ChangesetInfo();
            DeserializeRepObjectInfoFields(result, reader);

            if (result.Id == NULL_OBJECT_ID)
                return null;

            result.BranchId = reader.ReadInt64();
            result.RootRevId = reader.ReadInt64();
            result.ChangesetId = reader.ReadInt64();
            result.ParentId = reader.ReadInt64();
            result.bIsComplete = reader.ReadBoolean();

            return result;
        }

        /// <summary>
        /// The branch layout after the prefix is Name, ParentBranch and then Changeset.
        /// </summary>
        internal static void SerializeSingleBranchInfo(
            BranchInfo branchInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(branchInfo, writer);

            if (branchInfo == null)
                return;

            writer.WriteString(branchInfo.Name);
            writer.WriteInt64(branchInfo.ParentBranch);
            writer.WriteInt64(branchInfo.Changeset);
        }

        internal static BranchInfo DeserializeSingleBranchInfo(PlasticBinaryReader reader)
        {
            BranchInfo result = new BranchInfo();
            DeserializeRepObjectInfoFields(result, reader);

            if (result.Id == NULL_OBJECT_ID)
                return null;

            result.Name = reader.ReadString();
            result.ParentBranch = reader.ReadInt64();
            result.Changeset = reader.ReadInt64();

            return result;
        }

        /// <summary>
        /// A link adds only its Name to the shared prefix.
        /// </summary>
        internal static void SerializeSingleLinkInfo(
            LinkInfo lnkInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(lnkInfo, writer);

            if (lnkInfo == null)
                return;

            writer.WriteString(lnkInfo.Name);
        }

        internal static LinkInfo DeserializeSingleLinkInfo(PlasticBinaryReader reader)
        {
            LinkInfo result = new LinkInfo();
            DeserializeRepObjectInfoFields(result, reader);

            if (result.Id == NULL_OBJECT_ID)
                return null;

            result.Name = reader.ReadString();

            return result;
        }

        internal static void SerializeSingleItemInfo(
            ItemInfo itemInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(itemInfo, writer);

            if (itemInfo == null)
                return;

            // A null Name is written as empty, so Name is never null after reading.
            if (itemInfo.Name == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(itemInfo.Name);

            // The item type travels as 16 bits and is cast back to EnumItemType.
            writer.WriteInt16((short)itemInfo.Type);
        }

        internal static ItemInfo DeserializeSingleItemInfo(PlasticBinaryReader reader)
        {
            ItemInfo result = new ItemInfo();
            DeserializeRepObjectInfoFields(result, reader);

            if (result.Id == NULL_OBJECT_ID)
                return null;

            result.Name = reader.ReadString();
            result.Type = (EnumItemType)reader.ReadInt16();

            return result;
        }

        /// <summary>
        /// A marker writes Changeset before Name, the reverse of the branch order, and its reader
        /// follows this order.
        /// </summary>
        internal static void SerializeSingleMarkerInfo(
            MarkerInfo mkInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(mkInfo, writer);

            if (mkInfo == null)
                return;

            writer.WriteInt64(mkInfo.Changeset);
            writer.WriteString(mkInfo.Name);
        }

        internal static MarkerInfo DeserializeSingleMarkerInfo(PlasticBinaryReader reader)
        {
            MarkerInfo result = new MarkerInfo();
            DeserializeRepObjectInfoFields(result, reader);

            if (result.Id == NULL_OBJECT_ID)
                return null;

            result.Changeset = reader.ReadInt64();
            result.Name = reader.ReadString();

            return result;
        }

        /// <summary>
        /// An attribute definition adds only its Name to the shared prefix.
        /// </summary>
        internal static void SerializeSingleAttributeInfo(
            AttributeInfo attInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(attInfo, writer);

            if (attInfo == null)
                return;

            writer.WriteString(attInfo.Name);
        }

        internal static AttributeInfo DeserializeSingleAttributeInfo(
            PlasticBinaryReader reader)
        {
            AttributeInfo result = new AttributeInfo();
            DeserializeRepObjectInfoFields(result, reader);

            if (result.Id == NULL_OBJECT_ID)
                return null;

            result.Name = reader.ReadString();

            return result;
        }

        /// <summary>
        /// After the prefix come the review id, the revision id and then the location string.
        /// </summary>
        internal static void SerializeSingleReviewCommentInfo(
            ReviewCommentInfo commentInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(commentInfo, writer);

            if (commentInfo == null)
                return;

            writer.WriteInt64(commentInfo.ReviewId);
            writer.WriteInt64(commentInfo.RevisionId);
            writer.WriteString(commentInfo.LocationSpec);
        }

        internal static ReviewCommentInfo DeserializeSingleReviewCommentInfo(
            PlasticBinaryReader reader)
        {
            ReviewCommentInfo result = new ReviewCommentInfo();
            DeserializeRepObjectInfoFields(result, reader);

            if (result.Id == NULL_OBJECT_ID)
                return null;

            result.ReviewId = reader.ReadInt64();
            result.RevisionId = reader.ReadInt64();
            result.LocationSpec = reader.ReadString();

            return result;
        }

        internal static void SerializeSingleSecuredPathInfo(
            SecuredPathInfo pathInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(pathInfo, writer);

            if (pathInfo == null)
                return;

            writer.WriteString(pathInfo.Path);

            // A null Tag and an empty Tag both go out as an empty string, so Tag reads back as
            // empty, never null.
            if (string.IsNullOrEmpty(pathInfo.Tag))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(pathInfo.Tag);

            // BrIds is sent as an Int32 count followed by each id as Int64. For example, ids 7 and
            // 9 are written as 2, 7, 9.
            writer.WriteInt32(pathInfo.BrIds.Length);

            for (int i = 0; i < pathInfo.BrIds.Length; i++)
            {
                writer.WriteInt64(pathInfo.BrIds[i]);
            }
        }

        internal static SecuredPathInfo DeserializeSingleSecuredPathInfo(
            PlasticBinaryReader reader)
        {
            SecuredPathInfo result = new SecuredPathInfo();
            DeserializeRepObjectInfoFields(result, reader);

            if (result.Id == NULL_OBJECT_ID)
                return null;

            result.Path = reader.ReadString();
            result.Tag = reader.ReadString();

            // Goes through ReadArrayLength so that a negative count throws instead of silently
            // giving an empty list.
            int length = ReadArrayLength(reader);

            List<long> brIds = new List<long>();

            for (int i = 0; i < length; i++)
            {
                brIds.Add(reader.ReadInt64());
            }

            result.BrIds = brIds.ToArray();

            return result;
        }

        /// <summary>
        /// Reads an Int32 count and throws OverflowException when it is negative, for example -1.
        /// Zero is allowed, and callers either return an empty array or run their loop zero times.
        /// No upper bound is applied.
        /// </summary>
        static int ReadArrayLength(PlasticBinaryReader reader)
        {
            int length = reader.ReadInt32();

            if (length < 0)
                throw new OverflowException(
                    "Invalid array length read from stream: " + length);

            return length;
        }

        /// <summary>
        /// Not built on the RepObjectInfo prefix. It writes only Id, Server, RepositoryName and
        /// GUID, using the sentinel Id for null.
        /// </summary>
        internal static void SerializeReplicationSourceInfo(
            ReplicationSourceInfo repSrcInfo,
            PlasticBinaryWriter writer)
        {
            if (repSrcInfo == null)
            {
                writer.WriteInt64(NULL_OBJECT_ID);
                return;
            }

            writer.WriteInt64(repSrcInfo.Id);
            writer.WriteString(repSrcInfo.Server);
            writer.WriteString(repSrcInfo.RepositoryName);
            SerializedObjectManager.SerializeGUID(repSrcInfo.GUID, writer);
        }

        internal static ReplicationSourceInfo DeserializeReplicationSourceInfo(
            PlasticBinaryReader reader)
        {
            // The Id is read into a local first, so no object is created for a null entry.
            long id = reader.ReadInt64();

            if (id == NULL_OBJECT_ID)
                return null;

            ReplicationSourceInfo result = new ReplicationSourceInfo();
            result.Id = id;
            result.Server = reader.ReadString();
            result.RepositoryName = reader.ReadString();
            result.GUID = SerializedObjectManager.DeserializeGUID(reader);

            return result;
        }

        /// <summary>
        /// Writes the shared fields of both the realization and its SourceObject through the
        /// manager handed in by the array method. Their owners are later resolved by the reader
        /// from the trailing owners array.
        /// </summary>
        static void SerializeAttributeRealizationInfo(
            SerializedObjectManager manager,
            AttributeRealizationInfo attReInfo,
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(attReInfo, writer);

            if (attReInfo == null)
                return;

            writer.WriteInt64(attReInfo.IdAttribute);
            manager.SerializeRepObjectInfo(attReInfo.SourceObject, writer);
            writer.WriteString(attReInfo.AttributeName);
            writer.WriteString(attReInfo.Value);
        }

        static AttributeRealizationInfo DeserializeAttributeRealizationInfo(
            SerializedObjectManager manager,
            PlasticBinaryReader reader)
        {
            // SourceObject is always created for a non-null entry, and the owner resolution in
            // DeserializeAttributeRealizationInfoArray relies on that.
            AttributeRealizationInfo result = new AttributeRealizationInfo();

            manager.DeserializeRepObjectInfo(result, reader);

            if (result.Id == NULL_OBJECT_ID)
                return null;

            result.IdAttribute = reader.ReadInt64();
            result.SourceObject = new RepObjectInfo();
            manager.DeserializeRepObjectInfo(result.SourceObject, reader);
            result.AttributeName = reader.ReadString();
            result.Value = reader.ReadString();

            return result;
        }

        /// <summary>
        /// Writes RepId, name, server name and GUID, then the type as one byte only when requested.
        /// The owner is written beforehand by each caller in its own form.
        /// </summary>
        static void SerializeRepositoryInfoWithoutOwner(
            RepositoryInfo repInfo,
            bool bSerializeRepositoryType,
            PlasticBinaryWriter writer)
        {
            SerializedObjectManager.SerializeRepId(repInfo.Id, writer);

            writer.WriteString(repInfo.Name);

            string serverName = repInfo.GetInternalServerName();

            // A null server name is sent as empty, so the reader gets an empty string here, not
            // null.
            if (serverName == null)
                serverName = string.Empty;

            writer.WriteString(serverName);

            SerializedObjectManager.SerializeGUID(repInfo.GUID, writer);

            if (!bSerializeRepositoryType)
                return;

            writer.WriteByte((byte)repInfo.Type);
        }

        /// <summary>
        /// Reads the fields in the writer's order and builds the result through
        /// CreateRepositoryInfoFromNetwork, using the owner the caller has already read or
        /// resolved.
        /// </summary>
        static RepositoryInfo DeserializeRepositoryInfoWithoutOwner(
            SEID owner,
            bool bDeserializeRepositoryType,
            PlasticBinaryReader reader)
        {
            RepId repId = SerializedObjectManager.DeserializeRepId(reader);

            string name = reader.ReadString();
            string server = reader.ReadString();

            Guid guid = SerializedObjectManager.DeserializeGUID(reader);

            // When the type was not sent, it defaults to VCS.
            RepositoryType type = bDeserializeRepositoryType ?
                (RepositoryType)reader.ReadByte() : RepositoryType.VCS;

            return RepositoryInfo.CreateRepositoryInfoFromNetwork(
                repId, name, server, guid, type, owner);
        }
    }
}
