/*
 * Converts repository, server and object metadata to and from the binary wire format of
 * PlasticBinaryWriter and PlasticBinaryReader. Each Serialize method is paired with a Deserialize
 * method that must read fields in exactly the order they were written. Most single objects share a
 * common prefix written by SerializeRepObjectInfoFields; a null object is encoded as the
 * INVALID_ID sentinel alone, and each reader returns null when it sees it. Most array methods
 * write an Int32 count, then the elements through a SerializedObjectManager, then a SEID table
 * built from the hashtable that manager was given. The matching readers take that table last and
 * patch each element's Owner through SerializationHelper.ResolveSEIDField, after CheckArrayCount
 * has rejected negative counts.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;

#endregion

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class ObjectSerialization
    {
        /// <summary>
        /// Sentinel Id written in place of a whole object when that object is null. Every reader
        /// compares the first Int64 it reads against this value and, on a match, returns null
        /// without reading further. Writer and reader stay aligned only while both ends use the
        /// same constant and no real object carries this Id.
        /// </summary>
        const long INVALID_ID = -5L;

        /// <summary>
        /// Wire layout is the server name string followed by the owner SEID written inline, not
        /// through a SEID table; DeserializeRepositoryServerInfo reads the two in the same order.
        /// </summary>
        public static void SerializeRepositoryServerInfo(
            RepositoryServerInfo repServerInfo,
            PlasticBinaryWriter writer)
        {
            writer.WriteString(repServerInfo.ServerName);

            SerializedSecurityObjectManager.SerializeSEID(repServerInfo.Owner, writer);
        }

        public static RepositoryServerInfo DeserializeRepositoryServerInfo(PlasticBinaryReader reader)
        {
            RepositoryServerInfo result = new RepositoryServerInfo();

            result.ServerName = reader.ReadString();
            result.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);

            return result;
        }

        /// <summary>
        /// Wire layout: owner SEID, repository id, name, server name, GUID.
        /// DeserializeRepositoryInfo reads them in this order, so any change here must be mirrored
        /// there.
        /// </summary>
        public static void SerializeRepositoryInfo(
            RepositoryInfo repInfo,
            PlasticBinaryWriter writer)
        {
            SerializedSecurityObjectManager.SerializeSEID(repInfo.Owner, writer);

            SerializedObjectManager.SerializeRepId(repInfo.Id, writer);
            writer.WriteString(repInfo.Name);

            // A null server name is written as an empty string, so the reader receives "" rather
            // than null for it.
            string server = repInfo.GetInternalServerName();

            if (server == null)
                server = string.Empty;

            writer.WriteString(server);
            SerializedObjectManager.SerializeGUID(repInfo.GUID, writer);
        }

        /// <summary>
        /// Reads the owner first because the writer puts it first, then hands the values to the
        /// network factory, whose argument order differs from the wire order.
        /// </summary>
        public static RepositoryInfo DeserializeRepositoryInfo(PlasticBinaryReader reader)
        {
            SEID owner = SerializedSecurityObjectManager.DeserializeSEID(reader);

            long repInfoId = SerializedObjectManager.DeserializeRepId(reader);
            string repInfoName = reader.ReadString();
            string server = reader.ReadString();
            Guid guid = SerializedObjectManager.DeserializeGUID(reader);

            return RepositoryInfo.CreateRepositoryInfoFromNetwork(
                repInfoId, repInfoName, server, guid, owner);
        }

        /// <summary>
        /// Layout for a non-empty array: Int32 count, each link through the manager, then the SEID
        /// table from ht. A null or empty array writes only the count 0 and no table, which
        /// DeserializeLinkInfoArray matches by returning before it would read one.
        /// </summary>
        public static void SerializeLinkInfoArray(LinkInfo[] lnkInfos, PlasticBinaryWriter writer)
        {
            Hashtable ht = new Hashtable();
            // ht is handed to the manager before any link is written, and whatever it holds
            // afterwards is written as the SEID table after the last link.
            SerializedObjectManager manager = new SerializedObjectManager(ht, true, true);

            if (lnkInfos == null || lnkInfos.Length == 0)
            {
                writer.WriteInt(0);
                return;
            }

            writer.WriteInt(lnkInfos.Length);

            for (int i = 0; i < lnkInfos.Length; i++)
            {
                manager.SerializeLinkInfo(lnkInfos[i], writer);
            }

            SerializationHelper sHelper = new SerializationHelper();
            sHelper.SerializeSEIDHashtable(ht, writer);
        }

        /// <summary>
        /// Mirror of SerializeLinkInfoArray: a count of 0 ends the read at once; otherwise the
        /// links are read first and the trailing SEID table second.
        /// </summary>
        public static LinkInfo[] DeserializeLinkInfoArray(PlasticBinaryReader reader)
        {
            int lnkInfosLength = reader.ReadInt32();

            if (lnkInfosLength == 0)
                return new LinkInfo[0];

            CheckArrayCount(lnkInfosLength);
            List<LinkInfo> readLinks = new List<LinkInfo>();

            Hashtable ht = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(ht, true, true);

            for (int i = 0; i < lnkInfosLength; i++)
            {
                // Anything the manager returns that is not a LinkInfo, null included, is stored as
                // null at its index, so positions match the written array.
                readLinks.Add(manager.DeserializeLinkInfo(reader) as LinkInfo);
            }

            LinkInfo[] lnkInfos = readLinks.ToArray();

            SerializationHelper sHelper = new SerializationHelper();

            // The SEID table follows all links on the wire, so it can only be read once the loop
            // has consumed every link; reading it earlier would misalign the stream.
            SEID[] seids = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            for (int i = 0; i < lnkInfosLength; i++)
            {
                // Null entries have no Owner to resolve and stay null in the result.
                if (lnkInfos[i] == null)
                    continue;

                lnkInfos[i].Owner = sHelper.ResolveSEIDField(
                    lnkInfos[i].Owner, seids);
            }

            return lnkInfos;
        }

        /// <summary>
        /// Layout for a non-empty array: Int32 count, the bSerializeGuid flag, then for each branch
        /// the manager's encoding followed by its GUID when the flag is set and the branch is not
        /// null, and last the SEID table. A null or empty array writes only 0, and the flag is then
        /// omitted as well.
        /// </summary>
        public static void SerializeBranchInfoArray(
            BranchInfo[] branchInfos,
            PlasticBinaryWriter writer,
            bool bSerializeGuid)
        {
            Hashtable ht = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(ht, true, true);

            if (branchInfos == null)
            {
                writer.WriteInt(0);
                return;
            }

            int brLength = branchInfos.Length;

            if (brLength == 0)
            {
                writer.WriteInt(0);
                return;
            }

            writer.WriteInt(brLength);
            writer.WriteBool(bSerializeGuid);

            for (int i = 0; i < brLength; i++)
            {
                manager.SerializeBranchInfo(branchInfos[i], writer);

                // The GUID is skipped for null branches, and the reader applies the same test to
                // the branch it gets back, which keeps both sides aligned. For example, with the
                // flag set and branches [A, null, B], GUIDs are written after A and B only.
                if (bSerializeGuid && branchInfos[i] != null)
                    SerializedObjectManager.SerializeGUID(branchInfos[i].GUID, writer);
            }

            SerializationHelper sHelper = new SerializationHelper();
            sHelper.SerializeSEIDHashtable(ht, writer);
        }

        public static BranchInfo[] DeserializeBranchInfoArray(PlasticBinaryReader reader)
        {
            int brLength = reader.ReadInt32();

            if (brLength == 0)
                return new BranchInfo[0];

            // The flag is read only after a nonzero count, matching the writer, which emits it
            // only in that case.
            bool bUnserializeGuid = reader.ReadBoolean();

            CheckArrayCount(brLength);
            List<BranchInfo> readBranches = new List<BranchInfo>();

            Hashtable ht = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(ht, true, true);
            SerializationHelper sHelper = new SerializationHelper();

            for (int i = 0; i < brLength; i++)
            {
                BranchInfo branchInfo = manager.DeserializeBranchInfo(reader) as BranchInfo;

                // The GUID is read only for a non-null branch, the same condition the writer used,
                // so a null entry consumes no GUID bytes.
                if (bUnserializeGuid && branchInfo != null)
                    branchInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);

                readBranches.Add(branchInfo);
            }

            BranchInfo[] branchInfos = readBranches.ToArray();

            // Read after the whole loop because the writer appends the SEID table after the last
            // branch and its GUID.
            SEID[] seids = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            foreach (BranchInfo resolvedObj in branchInfos)
            {
                if (resolvedObj == null)
                    continue;

                resolvedObj.Owner = sHelper.ResolveSEIDField(resolvedObj.Owner, seids);
            }

            return branchInfos;
        }

        /// <summary>
        /// Same count, elements, SEID table layout as the other arrays. Each element goes through
        /// the private SerializeAttributeRealizationInfo, which writes both the realization and its
        /// source object through the shared manager.
        /// </summary>
        public static void SerializeAttributeRealizationInfoArray(
            AttributeRealizationInfo[] attInfos,
            PlasticBinaryWriter writer)
        {
            if (attInfos == null || attInfos.Length == 0)
            {
                writer.WriteInt(0);
                return;
            }

            writer.WriteInt(attInfos.Length);

            Hashtable ht = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(ht, true, true);
            SerializationHelper sHelper = new SerializationHelper();

            foreach (AttributeRealizationInfo attInfo in attInfos)
            {
                SerializeAttributeRealizationInfo(manager, attInfo, writer);
            }

            sHelper.SerializeSEIDHashtable(ht, writer);
        }

        public static AttributeRealizationInfo[] DeserializeAttributeRealizationInfoArray(PlasticBinaryReader reader)
        {
            // A zero count returns an empty array without reading a SEID table, matching the
            // writer's early return.
            int attInfosCount = reader.ReadInt32();

            if (attInfosCount == 0)
                return new AttributeRealizationInfo[0];

            CheckArrayCount(attInfosCount);
            List<AttributeRealizationInfo> readAttributes = new List<AttributeRealizationInfo>();

            Hashtable ht = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(ht, true, true);
            SerializationHelper sHelper = new SerializationHelper();

            for (int i = 0; i < attInfosCount; i++)
            {
                readAttributes.Add(DeserializeAttributeRealizationInfo(manager, reader));
            }

            AttributeRealizationInfo[] attInfos = readAttributes.ToArray();

            SEID[] seids = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            foreach (AttributeRealizationInfo resolvedObj in attInfos)
            {
                if (resolvedObj == null)
                    continue;

                // Both the realization's own Owner and its SourceObject's Owner are resolved
                // against the one SEID table, because the writer sent both through the same
                // manager and ht. SourceObject is not null here, since
                // DeserializeAttributeRealizationInfo creates it for every non-null result.
                resolvedObj.Owner = sHelper.ResolveSEIDField(resolvedObj.Owner, seids);
                resolvedObj.SourceObject.Owner = sHelper.ResolveSEIDField(
                    resolvedObj.SourceObject.Owner, seids);
            }

            return attInfos;
        }

        /// <summary>
        /// Layout: Int32 count followed by each source as written by
        /// SerializeReplicationSourceInfo, with no SEID table. A null entry is written as the
        /// INVALID_ID sentinel alone.
        /// </summary>
        public static void SerializeReplicationSourceInfoArray(
            ReplicationSourceInfo[] repSrcInfos,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt(repSrcInfos.Length);
            for (int i = 0; i < repSrcInfos.Length; i++)
            {
                SerializeReplicationSourceInfo(repSrcInfos[i], writer);
            }
        }

        public static ReplicationSourceInfo[] DeserializeReplicationSourceInfoArray(PlasticBinaryReader reader)
        {
            // Unlike the other array readers, there is no early return on zero; a count of 0 skips
            // the loop and yields an empty array.
            int repSrcInfoLength = reader.ReadInt32();
            CheckArrayCount(repSrcInfoLength);
            List<ReplicationSourceInfo> result = new List<ReplicationSourceInfo>();

            for (int i = 0; i < repSrcInfoLength; i++)
            {
                result.Add(DeserializeReplicationSourceInfo(reader));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Writes the count, each changeset through the manager, then the SEID table. Unlike the
        /// link and branch writers, the table is written even when the count is 0, and
        /// DeserializeChangesetInfoArray always reads it, so both sides must keep that choice.
        /// </summary>
        public static void SerializeChangesetInfoArray(
            ChangesetInfo[] csetInfos,
            PlasticBinaryWriter writer)
        {
            Hashtable ht = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(ht, true, true);

            writer.WriteInt(csetInfos.Length);

            for (int i = 0; i < csetInfos.Length; i++)
            {
                manager.SerializeChangesetInfo(csetInfos[i], writer);
            }

            SerializationHelper sHelper = new SerializationHelper();
            sHelper.SerializeSEIDHashtable(ht, writer);
        }

        /// <summary>
        /// Always reads the trailing SEID table, even after a zero count, to mirror the writer.
        /// </summary>
        public static ChangesetInfo[] DeserializeChangesetInfoArray(PlasticBinaryReader reader)
        {
            int csetInfosCount = reader.ReadInt32();

            CheckArrayCount(csetInfosCount);
            List<ChangesetInfo> readCsets = new List<ChangesetInfo>();

            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

            for (int i = 0; i < csetInfosCount; i++)
            {
                readCsets.Add(manager.DeserializeChangesetInfo(reader) as ChangesetInfo);
            }

            ChangesetInfo[] csetInfos = readCsets.ToArray();

            SerializationHelper sHelper = new SerializationHelper();

            SEID[] seids = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            for (int i = 0; i < csetInfosCount; i++)
            {
                if (csetInfos[i] == null)
                    continue;

                csetInfos[i].Owner = sHelper.ResolveSEIDField(
                    csetInfos[i].Owner, seids);
            }

            return csetInfos;
        }

        /// <summary>
        /// Writes the shared RepObjectInfo prefix, then branch id, changeset, hash, item id, parent
        /// id, size and the revision type as Int16. For a null revision the prefix is the sentinel
        /// Id alone and nothing else follows.
        /// </summary>
        public static void SerializeSingleRevisionInfo(
            RevisionInfo revInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(revInfo, writer);

            if (revInfo == null)
                return;

            writer.WriteLong(revInfo.BranchId);
            writer.WriteLong(revInfo.Changeset);

            // A null hash is sent as an empty string, so after a round trip Hash is "" rather than
            // null.
            if (revInfo.Hash == null)
            {
                writer.WriteString(string.Empty);
            }
            else
            {
                writer.WriteString(revInfo.Hash);
            }

            writer.WriteLong(revInfo.ItemId);
            writer.WriteLong(revInfo.ParentId);
            writer.WriteLong(revInfo.Size);
            // The type is narrowed to Int16 here and widened back by the reader, so
            // EnumRevisionType values must fit in a short to round-trip.
            writer.WriteShort((short)revInfo.Type);
        }

        /// <summary>
        /// Creates the object first so DeserializeRepObjectInfoFields can fill the shared prefix
        /// into it. If that prefix was only the sentinel, the partly filled object is dropped and
        /// null is returned; otherwise the remaining fields are read in the writer's order.
        /// </summary>
        public static RevisionInfo DeserializeSingleRevisionInfo(PlasticBinaryReader reader)
        {
            RevisionInfo revInfo = new RevisionInfo();

            DeserializeRepObjectInfoFields(revInfo, reader);

            if (revInfo.Id == INVALID_ID)
                return null;

            revInfo.BranchId = reader.ReadInt64();
            revInfo.Changeset = reader.ReadInt64();
            revInfo.Hash = reader.ReadString();
            revInfo.ItemId = reader.ReadInt64();
            revInfo.ParentId = reader.ReadInt64();
            revInfo.Size = reader.ReadInt64();
            revInfo.Type = (EnumRevisionType)reader.ReadInt16();

            return revInfo;
        }

        /// <summary>
        /// Shared prefix for every Single writer: Id, repository id, comment, GUID, timestamp
        /// ticks, and the owner SEID written inline. Those writers call this first and return right
        /// after it for null input, so the sentinel alone represents a null object.
        /// </summary>
        public static void SerializeRepObjectInfoFields(RepObjectInfo repObjInfo, PlasticBinaryWriter writer)
        {
            if (repObjInfo == null)
            {
                writer.WriteLong(INVALID_ID);
                return;
            }

            writer.WriteLong(repObjInfo.Id);

            SerializedObjectManager.SerializeRepId(repObjInfo.RepId, writer);

            // A null comment is sent as an empty string and reads back as "".
            if (repObjInfo.Comment == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(repObjInfo.Comment);

            SerializedObjectManager.SerializeGUID(repObjInfo.GUID, writer);
            // Only the Ticks count is sent, not the DateTimeKind, so the reader's new
            // DateTime(ticks) has Kind Unspecified even though the value was UTC.
            writer.WriteLong(repObjInfo.UtcTimeStamp.Ticks);

            SerializedSecurityObjectManager.SerializeSEID(repObjInfo.Owner, writer);
        }

        /// <summary>
        /// Fills the prefix into an existing object so each typed reader can create its own
        /// subclass first. When the Id read is the sentinel, it returns with the other fields
        /// unset; callers must then check Id and read nothing more, because no further bytes were
        /// written for that object.
        /// </summary>
        public static void DeserializeRepObjectInfoFields(RepObjectInfo repObjInfo, PlasticBinaryReader reader)
        {
            repObjInfo.Id = reader.ReadInt64();

            if (repObjInfo.Id == INVALID_ID)
                return;

            repObjInfo.RepId = SerializedObjectManager.DeserializeRepId(reader);
            repObjInfo.Comment = reader.ReadString();
            repObjInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);
            repObjInfo.UtcTimeStamp = new DateTime(reader.ReadInt64());

            repObjInfo.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }

        /// <summary>
        /// After the prefix, writes branch id, root revision id, changeset id, parent id and the
        /// completeness flag, in the order DeserializeSingleChangesetInfo reads them.
        /// </summary>
        public static void SerializeSingleChangesetInfo(
            ChangesetInfo csetInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(csetInfo, writer);

            if (csetInfo == null)
                return;

            writer.WriteLong(csetInfo.BranchId);
            writer.WriteLong(csetInfo.RootRevId);
            writer.WriteLong(csetInfo.ChangesetId);
            writer.WriteLong(csetInfo.ParentId);

            writer.WriteBool(csetInfo.bIsComplete);
        }

        public static ChangesetInfo DeserializeSingleChangesetInfo(PlasticBinaryReader reader)
        {
            ChangesetInfo csetInfo = new ChangesetInfo();

            DeserializeRepObjectInfoFields(csetInfo, reader);

            if (csetInfo.Id == INVALID_ID)
                return null;

            csetInfo.BranchId = reader.ReadInt64();
            csetInfo.RootRevId = reader.ReadInt64();
            csetInfo.ChangesetId = reader.ReadInt64();
            csetInfo.ParentId = reader.ReadInt64();

            csetInfo.bIsComplete = reader.ReadBoolean();

            return csetInfo;
        }

        /// <summary>
        /// After the prefix, writes name, parent branch and changeset; DeserializeSingleBranchInfo
        /// reads the same three fields in that order.
        /// </summary>
        public static void SerializeSingleBranchInfo(
            BranchInfo branchInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(branchInfo, writer);

            if (branchInfo == null)
                return;

            writer.WriteString(branchInfo.Name);
            writer.WriteLong(branchInfo.ParentBranch);
            writer.WriteLong(branchInfo.Changeset);
        }

        public static BranchInfo DeserializeSingleBranchInfo(PlasticBinaryReader reader)
        {
            BranchInfo branchInfo = new BranchInfo();

            DeserializeRepObjectInfoFields(branchInfo, reader);

            if (branchInfo.Id == INVALID_ID)
                return null;

            branchInfo.Name = reader.ReadString();
            branchInfo.ParentBranch = reader.ReadInt64();
            branchInfo.Changeset = reader.ReadInt64();

            return branchInfo;
        }

        /// <summary>
        /// Link layout is the prefix followed by the name string.
        /// </summary>
        public static void SerializeSingleLinkInfo(
            LinkInfo lnkInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(lnkInfo, writer);

            if (lnkInfo == null)
                return;

            writer.WriteString(lnkInfo.Name);
        }

        public static LinkInfo DeserializeSingleLinkInfo(PlasticBinaryReader reader)
        {
            LinkInfo lnkInfo = new LinkInfo();

            DeserializeRepObjectInfoFields(lnkInfo, reader);

            if (lnkInfo.Id == INVALID_ID)
                return null;

            lnkInfo.Name = reader.ReadString();

            return lnkInfo;
        }

        /// <summary>
        /// Item layout: prefix, name (null sent as an empty string), then the item type narrowed to
        /// Int16, which the reader casts back to EnumItemType.
        /// </summary>
        public static void SerializeSingleItemInfo(
            ItemInfo itemInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(itemInfo, writer);

            if (itemInfo == null)
                return;

            if (itemInfo.Name == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(itemInfo.Name);

            writer.WriteShort((short)itemInfo.Type);
        }

        public static ItemInfo DeserializeSingleItemInfo(PlasticBinaryReader reader)
        {
            ItemInfo itemInfo = new ItemInfo();

            DeserializeRepObjectInfoFields(itemInfo, reader);

            if (itemInfo.Id == INVALID_ID)
                return null;

            itemInfo.Name = reader.ReadString();
            itemInfo.Type = (EnumItemType)reader.ReadInt16();

            return itemInfo;
        }

        /// <summary>
        /// Marker layout: prefix, changeset, then name; the reader takes them in that same order.
        /// </summary>
        public static void SerializeSingleMarkerInfo(
            MarkerInfo mkInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(mkInfo, writer);

            if (mkInfo == null)
                return;

            writer.WriteLong(mkInfo.Changeset);
            writer.WriteString(mkInfo.Name);
        }

        public static MarkerInfo DeserializeSingleMarkerInfo(PlasticBinaryReader reader)
        {
            MarkerInfo mkInfo = new MarkerInfo();

            DeserializeRepObjectInfoFields(mkInfo, reader);

            if (mkInfo.Id == INVALID_ID)
                return null;

            mkInfo.Changeset = reader.ReadInt64();
            mkInfo.Name = reader.ReadString();

            return mkInfo;
        }

        /// <summary>
        /// Attribute layout is the prefix followed by the name string.
        /// </summary>
        public static void SerializeSingleAttributeInfo(
            AttributeInfo attInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(attInfo, writer);

            if (attInfo == null)
                return;

            writer.WriteString(attInfo.Name);
        }

        public static AttributeInfo DeserializeSingleAttributeInfo(PlasticBinaryReader reader)
        {
            AttributeInfo attInfo = new AttributeInfo();

            DeserializeRepObjectInfoFields(attInfo, reader);

            if (attInfo.Id == INVALID_ID)
                return null;

            attInfo.Name = reader.ReadString();

            return attInfo;
        }

        /// <summary>
        /// Review layout after the prefix: title, assignee SEID inline, FIdAssignee, status as
        /// Int32, target id, target type as Int32, modified timestamp ticks, and mDateClosed as an
        /// unsigned 64-bit value. Any new field must be added at the same position in
        /// DeserializeSingleReviewInfo.
        /// </summary>
        public static void SerializeSingleReviewInfo(
            ReviewInfo rvwInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(rvwInfo, writer);

            if (rvwInfo == null)
                return;

            writer.WriteString(rvwInfo.Title);
            SerializedSecurityObjectManager.SerializeSEID(rvwInfo.Assignee, writer);
            writer.WriteLong(rvwInfo.FIdAssignee);
            writer.WriteInt(rvwInfo.StatusId);
            writer.WriteLong(rvwInfo.TargetId);
            writer.WriteInt((int)rvwInfo.TargetType);
            // As with the prefix timestamp, only the ticks travel, so the value read back has Kind
            // Unspecified.
            writer.WriteLong(rvwInfo.UtcModifiedTimeStamp.Ticks);
            writer.WriteUlong(rvwInfo.mDateClosed);
        }

        public static ReviewInfo DeserializeSingleReviewInfo(PlasticBinaryReader reader)
        {
            ReviewInfo rvwInfo = new ReviewInfo();
            DeserializeRepObjectInfoFields(rvwInfo, reader);

            if (rvwInfo.Id == INVALID_ID)
                return null;

            rvwInfo.Title = reader.ReadString();
            rvwInfo.Assignee = SerializedSecurityObjectManager.DeserializeSEID(reader);
            rvwInfo.FIdAssignee = reader.ReadInt64();
            rvwInfo.StatusId = reader.ReadInt32();
            rvwInfo.TargetId = reader.ReadInt64();
            rvwInfo.TargetType = (ObjectType)reader.ReadInt32();
            rvwInfo.UtcModifiedTimeStamp = new DateTime(reader.ReadInt64());
            rvwInfo.mDateClosed = reader.ReadUInt64();

            return rvwInfo;
        }

        /// <summary>
        /// Review comment layout after the prefix: review id, revision id, then the location spec
        /// string.
        /// </summary>
        public static void SerializeSingleReviewCommentInfo(
            ReviewCommentInfo commentInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(commentInfo, writer);

            if (commentInfo == null)
                return;

            writer.WriteLong(commentInfo.ReviewId);
            writer.WriteLong(commentInfo.RevisionId);
            writer.WriteString(commentInfo.LocationSpec);
        }

        public static ReviewCommentInfo DeserializeSingleReviewCommentInfo(PlasticBinaryReader reader)
        {
            ReviewCommentInfo commentInfo = new ReviewCommentInfo();

            DeserializeRepObjectInfoFields(commentInfo, reader);

            if (commentInfo.Id == INVALID_ID)
                return null;

            commentInfo.ReviewId = reader.ReadInt64();
            commentInfo.RevisionId = reader.ReadInt64();
            commentInfo.LocationSpec = reader.ReadString();

            return commentInfo;
        }

        /// <summary>
        /// Secured path layout after the prefix: path, tag (null or empty sent as an empty string),
        /// then an Int32 count of branch ids followed by each id as Int64. For example, BrIds {3,
        /// 9} is written as 2, 3, 9.
        /// </summary>
        public static void SerializeSingleSecuredPathInfo(
            SecuredPathInfo pathInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(pathInfo, writer);

            if (pathInfo == null)
                return;

            writer.WriteString(pathInfo.Path);

            if (string.IsNullOrEmpty(pathInfo.Tag))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(pathInfo.Tag);

            writer.WriteInt(pathInfo.BrIds.Length);
            for (int i = 0; i < pathInfo.BrIds.Length; i++)
            {
                writer.WriteLong(pathInfo.BrIds[i]);
            }
        }

        public static SecuredPathInfo DeserializeSingleSecuredPathInfo(PlasticBinaryReader reader)
        {
            SecuredPathInfo pathInfo = new SecuredPathInfo();

            DeserializeRepObjectInfoFields(pathInfo, reader);

            if (pathInfo.Id == INVALID_ID)
                return null;

            pathInfo.Path = reader.ReadString();
            pathInfo.Tag = reader.ReadString();

            // The count is validated before any id is read, so a negative value raises
            // OverflowException instead of producing an empty list.
            int brCount = reader.ReadInt32();
            CheckArrayCount(brCount);
            List<long> brIds = new List<long>();

            for (int i = 0; i < brCount; i++)
            {
                brIds.Add(reader.ReadInt64());
            }

            pathInfo.BrIds = brIds.ToArray();

            return pathInfo;
        }

        /// <summary>
        /// Guards every count read from the stream: a negative value throws OverflowException,
        /// while 0 passes and leads the callers to return an empty array.
        /// </summary>
        static void CheckArrayCount(int count)
        {
            if (count < 0)
                throw new OverflowException();
        }

        /// <summary>
        /// Not built on the RepObjectInfo prefix: writes Id, server, repository name and GUID, or
        /// only the sentinel for a null source.
        /// </summary>
        internal static void SerializeReplicationSourceInfo(
            ReplicationSourceInfo repSrcInfo,
            PlasticBinaryWriter writer)
        {
            if (repSrcInfo == null)
            {
                writer.WriteLong(INVALID_ID);
                return;
            }

            writer.WriteLong(repSrcInfo.Id);
            writer.WriteString(repSrcInfo.Server);
            writer.WriteString(repSrcInfo.RepositoryName);
            SerializedObjectManager.SerializeGUID(repSrcInfo.GUID, writer);
        }

        internal static ReplicationSourceInfo DeserializeReplicationSourceInfo(PlasticBinaryReader reader)
        {
            // The Id is read into a local and checked against the sentinel before any object is
            // created, so a null source yields null without reading further.
            long repSrcInfoId = reader.ReadInt64();

            if (repSrcInfoId == INVALID_ID)
                return null;

            ReplicationSourceInfo repSrcInfo = new ReplicationSourceInfo();

            repSrcInfo.Id = repSrcInfoId;
            repSrcInfo.Server = reader.ReadString();
            repSrcInfo.RepositoryName = reader.ReadString();
            repSrcInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);

            return repSrcInfo;
        }

        /// <summary>
        /// Goes through the manager rather than SerializeRepObjectInfoFields, so the realization
        /// and its SourceObject are encoded in the manager's format and share its hashtable. The
        /// array writer then emits that table once for all elements.
        /// </summary>
        static void SerializeAttributeRealizationInfo(
            SerializedObjectManager manager,
            AttributeRealizationInfo attReInfo,
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(attReInfo, writer);

            if (attReInfo == null)
                return;

            writer.WriteLong(attReInfo.IdAttribute);
            manager.SerializeRepObjectInfo(attReInfo.SourceObject, writer);
            writer.WriteString(attReInfo.AttributeName);
            writer.WriteString(attReInfo.Value);
        }

        /// <summary>
        /// Mirrors SerializeAttributeRealizationInfo field for field: the realization through the
        /// manager, attribute id, source object through the manager, attribute name, then value. A
        /// sentinel Id after the first manager read means a null entry, and nothing more is read
        /// for it.
        /// </summary>
        static AttributeRealizationInfo DeserializeAttributeRealizationInfo(
            SerializedObjectManager manager,
            PlasticBinaryReader reader)
        {
            AttributeRealizationInfo attReInfo = new AttributeRealizationInfo();

            manager.DeserializeRepObjectInfo(attReInfo, reader);

            if (attReInfo.Id == INVALID_ID)
                return null;

            attReInfo.IdAttribute = reader.ReadInt64();
            // A fresh RepObjectInfo is created for the source because the manager fills an
            // existing object rather than returning one.
            attReInfo.SourceObject = new RepObjectInfo();
            manager.DeserializeRepObjectInfo(attReInfo.SourceObject, reader);
            attReInfo.AttributeName = reader.ReadString();
            attReInfo.Value = reader.ReadString();

            return attReInfo;
        }
    }
}
