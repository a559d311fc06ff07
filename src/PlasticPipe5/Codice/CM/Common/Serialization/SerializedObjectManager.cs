/*
 * Converts repository objects, tree children, xlinks, differences and merge conflicts to and from
 * a PlasticBinaryWriter/PlasticBinaryReader stream. The format has no field tags, so each
 * Deserialize method must read fields in exactly the order its Serialize counterpart wrote them.
 * Most object kinds begin with a common RepObjectInfo header whose Id doubles as a null marker,
 * and their own fields follow only when that header is not null. Instance state fixed at
 * construction (a SEID cache and two flags) decides whether owner and repository id fields appear,
 * so the writer and the reader must be built with matching settings. Differences and merge
 * conflicts nest: a conflict writes a type byte, its differences, and then type-specific flags,
 * revisions or nested conflicts.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using PlasticPipe5.Codice.CM.Common.Merge;
using PlasticPipe5.Codice.CM.Common.Tree;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    /// <summary>
    /// Static members (repository info, rep specs, child items, xlinks, GUIDs) use no instance
    /// state. Instance members depend on the SEID cache and the two flags given to the constructor.
    /// </summary>
    public class SerializedObjectManager
    {
        /// <summary>
        /// Written in place of the Id when a RepObjectInfo is null, and tested on read to mean
        /// null. The value -5 is therefore reserved: a real object with this Id would read back as
        /// null.
        /// </summary>
        public const long ID_FOR_NULL_OBJECT = -5;

        /// <summary>
        /// The constructor overwrites the field defaults of true. A null cache stops owner indexes
        /// from being written. On the read side, bSerializeSeid decides whether those indexes are
        /// expected. bSerializeRepId governs the repository id on both sides.
        /// </summary>
        public SerializedObjectManager(
            Hashtable seidCache,
            bool bSerializeRepId,
            bool bSerializeSeid)
        {
            mSeidCache = seidCache;
            mbSerializeRepId = bSerializeRepId;
            mbSerializeSeid = bSerializeSeid;
        }

        public bool HasToSerializeSeid()
        {
            return mbSerializeSeid;
        }

        /// <summary>
        /// Returns -1 when no cache is configured. Otherwise it returns the short id that
        /// SerializationHelper.GetObjectIdFromCache gives for the SEID.
        /// </summary>
        public short GetSeidIndex(SEID seid)
        {
            if (mSeidCache == null)
                return -1;

            return SerializationHelper.GetObjectIdFromCache(
                seid, mSeidCache);
        }

        /// <summary>
        /// Uses the object's own UtcTimeStamp through GetTimeStamp. For a null object that
        /// timestamp is DateTime.MinValue, but it is never written because the null path stops
        /// after the marker.
        /// </summary>
        public void SerializeRepObjectInfo(
            RepObjectInfo repObjInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                repObjInfo,
                GetTimeStamp(repObjInfo),
                writer);
        }

        /// <summary>
        /// Header layout: long Id, string Comment, an optional short owner index, an optional long
        /// RepId, then ticks as an unsigned 64-bit value. The caller-supplied timestamp replaces
        /// the object's UtcTimeStamp in the stream.
        /// </summary>
        public void SerializeRepObjectInfo(
            RepObjectInfo repObjInfo,
            DateTime timestamp,
            PlasticBinaryWriter writer)
        {
            // A null object writes only the marker, so a reader can stop after that single long.
            if (repObjInfo == null)
            {
                writer.WriteLong(ID_FOR_NULL_OBJECT);
                return;
            }

            writer.WriteLong(repObjInfo.Id);
            // A null comment is written as an empty string, so it reads back as empty rather than
            // null.
            if (repObjInfo.Comment == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(repObjInfo.Comment);

            // The owner index is present only when a cache exists, yet the reader decides by its
            // own mbSerializeSeid flag. Writer and reader settings must therefore agree, or every
            // later field shifts.
            if (mSeidCache != null)
                writer.WriteShort(SerializationHelper.GetObjectIdFromCache(
                    repObjInfo.Owner, mSeidCache));

            if (mbSerializeRepId)
                writer.WriteLong(repObjInfo.RepId);

            // DateTime ticks are never negative, so the cast to ulong keeps the value and the
            // reader's Int64 read recovers it. The DateTimeKind is not carried.
            writer.WriteUlong((ulong)timestamp.Ticks);
        }

        /// <summary>
        /// Returns null instead of the filled object when the marker was read. Every subtype reader
        /// relies on this to skip its own fields.
        /// </summary>
        public object DeserializeRepObjectInfo(PlasticBinaryReader reader)
        {
            RepObjectInfo repObjInfo = new RepObjectInfo();

            DeserializeRepObjectInfo(repObjInfo, reader);

            if (repObjInfo.Id == ID_FOR_NULL_OBJECT)
            {
                return null;
            }

            return repObjInfo;
        }

        /// <summary>
        /// Fills a caller-supplied instance. On the null marker only Id is set (to -5) and nothing
        /// more is consumed, which matches what the writer emitted.
        /// </summary>
        public void DeserializeRepObjectInfo(
            RepObjectInfo repObjInfo, PlasticBinaryReader reader)
        {
            repObjInfo.Id = reader.ReadInt64();

            if (repObjInfo.Id == ID_FOR_NULL_OBJECT)
                return;

            repObjInfo.Comment = reader.ReadString();

            // The 16-bit index becomes a SEID built from its decimal text; for example, index 3
            // yields new SEID("3", false).
            if (mbSerializeSeid)
                repObjInfo.Owner = new SEID(reader.ReadInt16().ToString(), false);

            // Without the flag no value is read and RepId is set to -1.
            if (mbSerializeRepId)
                repObjInfo.RepId = DeserializeRepId(reader);
            else
                repObjInfo.RepId = -1;

            long iTicks = reader.ReadInt64();
            // Built with new DateTime(ticks), so the result has DateTimeKind.Unspecified even
            // though it is stored in UtcTimeStamp.
            repObjInfo.UtcTimeStamp = new DateTime(iTicks);
        }

        /// <summary>
        /// Every subtype reader uses this to move the decoded header onto a new subtype instance. A
        /// null source leaves target unchanged, and target itself is dereferenced, so it must not
        /// be null.
        /// </summary>
        public static void CopyRepObject(
            RepObjectInfo repObjInfo, RepObjectInfo target)
        {
            if (repObjInfo == null)
                return;

            target.Comment = repObjInfo.Comment;
            target.Id = repObjInfo.Id;
            target.Owner = repObjInfo.Owner;
            target.RepId = repObjInfo.RepId;
            target.UtcTimeStamp = repObjInfo.UtcTimeStamp;
        }

        /// <summary>
        /// Repository ids are plain 64-bit values. The header reader and the client-side repository
        /// info both go through these helpers.
        /// </summary>
        public static void SerializeRepId(long repId, PlasticBinaryWriter writer)
        {
            writer.WriteLong(repId);
        }

        public static long DeserializeRepId(PlasticBinaryReader reader)
        {
            return reader.ReadInt64();
        }

        public void SerializeRevisionInfo(
            RevisionInfo revInfo, PlasticBinaryWriter writer)
        {
            SerializeRevisionInfo(revInfo, GetTimeStamp(revInfo), writer);
        }

        /// <summary>
        /// Supplies the default timestamp for the overloads that take none. DateTime.MinValue for
        /// null is never written, because null objects stop at the marker.
        /// </summary>
        DateTime GetTimeStamp(RepObjectInfo repObjInfo)
        {
            if (repObjInfo == null)
                return DateTime.MinValue;

            return repObjInfo.UtcTimeStamp;
        }

        /// <summary>
        /// Revision layout: header, BranchId, Changeset, Hash, ItemId, ParentId, Size, and Type
        /// narrowed to a 16-bit value. For null, only the header marker is written.
        /// </summary>
        public void SerializeRevisionInfo(
            RevisionInfo revInfo, DateTime timestamp, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(revInfo, timestamp, writer);

            if (revInfo == null)
                return;

            writer.WriteLong(revInfo.BranchId);
            writer.WriteLong(revInfo.Changeset);

            // A null hash is written as an empty string, so it reads back as empty.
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
            writer.WriteShort((short)revInfo.Type);
        }

        /// <summary>
        /// Reads the header first. If the header holds the null marker, it returns null having
        /// consumed only that marker, which matches the writer.
        /// </summary>
        public object DeserializeRevisionInfo(PlasticBinaryReader reader)
        {
            // The "as" cast turns the object result into a typed reference. A null result means
            // the marker was read.
            RepObjectInfo repObjInfo = DeserializeRepObjectInfo(reader) as RepObjectInfo;

            if (repObjInfo == null)
                return null;

            RevisionInfo revInfo = new RevisionInfo();
            CopyRepObject(repObjInfo, revInfo);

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
        /// The owner goes through SerializedSecurityObjectManager rather than the SEID cache, so
        /// this encoding does not depend on instance settings. The byte layout is the same as
        /// SerializeRepositoryInfo because SerializeRepId writes a plain long.
        /// </summary>
        public static void SerializeClientSideRepositoryInfo(
            RepositoryInfo repInfo, PlasticBinaryWriter writer)
        {
            SerializedSecurityObjectManager.SerializeSEID(
                repInfo.Owner, writer);

            SerializeRepId(repInfo.Id, writer);

            writer.WriteString(repInfo.Name);

            string server = repInfo.Server;

            writer.WriteString(server);

            SerializeGUID(repInfo.GUID, writer);
        }

        /// <summary>
        /// Reads owner, id, name, server and GUID in the writer's order before constructing the
        /// result.
        /// </summary>
        public static RepositoryInfo DeserializeClientSideRepositoryInfo(
            PlasticBinaryReader reader)
        {
            SEID owner = SerializedSecurityObjectManager.DeserializeSEID(reader);

            long iRepId = DeserializeRepId(reader);

            string sName = reader.ReadString();

            string sServer = reader.ReadString();

            Guid idGuid = DeserializeGUID(reader);

            return new RepositoryInfo(
                iRepId,
                sName,
                sServer,
                idGuid,
                owner);
        }

        /// <summary>
        /// The field order matches the client-side variant, so either reader can decode either
        /// writer's output.
        /// </summary>
        public static void SerializeRepositoryInfo(
            RepositoryInfo repInfo, PlasticBinaryWriter writer)
        {
            SerializedSecurityObjectManager.SerializeSEID(
                repInfo.Owner, writer);

            writer.WriteLong(repInfo.Id);

            writer.WriteString(repInfo.Name);

            writer.WriteString(repInfo.Server);

            SerializeGUID(repInfo.GUID, writer);
        }

        public static RepositoryInfo DeserializeRepositoryInfo(
            PlasticBinaryReader reader)
        {
            SEID owner = SerializedSecurityObjectManager.DeserializeSEID(reader);
            long iRepId = reader.ReadInt64();
            string sName = reader.ReadString();
            string sServer = reader.ReadString();
            Guid idGuid = DeserializeGUID(reader);

            return new RepositoryInfo(
                iRepId,
                sName,
                sServer,
                idGuid,
                owner);
        }

        /// <summary>
        /// Writes the name, then the server. A RepositorySpec is also embedded in every serialized
        /// non-null Xlink, so repSpec must not be null.
        /// </summary>
        public static void SerializeRepSpec(
            RepositorySpec repSpec, PlasticBinaryWriter writer)
        {
            writer.WriteString(repSpec.Name);
            writer.WriteString(repSpec.Server);
        }

        public static RepositorySpec DeserializeRepSpec(PlasticBinaryReader reader)
        {
            RepositorySpec repSpec = new RepositorySpec();

            repSpec.Name = reader.ReadString();
            repSpec.Server = reader.ReadString();

            return repSpec;
        }

        /// <summary>
        /// Changeset layout after the header: GUID, BranchId, RootRevId, ChangesetId, ParentId, and
        /// the completeness flag as a bool.
        /// </summary>
        public void SerializeChangesetInfo(
            ChangesetInfo chInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(chInfo, GetTimeStamp(chInfo), writer);

            if (chInfo == null)
                return;

            SerializeGUID(chInfo.GUID, writer);

            writer.WriteLong(chInfo.BranchId);
            writer.WriteLong(chInfo.RootRevId);

            writer.WriteLong(chInfo.ChangesetId);
            writer.WriteLong(chInfo.ParentId);

            writer.WriteBool(chInfo.bIsComplete);
        }

        public object DeserializeChangesetInfo(PlasticBinaryReader reader)
        {
            RepObjectInfo repObjInfo = DeserializeRepObjectInfo(reader) as RepObjectInfo;

            if (repObjInfo == null)
                return null;

            ChangesetInfo chInfo = new ChangesetInfo();

            CopyRepObject(repObjInfo, chInfo);

            chInfo.GUID = DeserializeGUID(reader);
            chInfo.BranchId = reader.ReadInt64();
            chInfo.RootRevId = reader.ReadInt64();

            chInfo.ChangesetId = reader.ReadInt64();
            chInfo.ParentId = reader.ReadInt64();

            chInfo.bIsComplete = reader.ReadBoolean();

            return chInfo;
        }

        /// <summary>
        /// Decodes into a fresh ChangesetInfo and copies its values onto chInfo. When the stream
        /// holds the null marker, chInfo keeps its previous values.
        /// </summary>
        public void DeserializeChangesetInfo(ChangesetInfo chInfo, PlasticBinaryReader reader)
        {
            ChangesetInfo chInfoSerialized = (ChangesetInfo)
                DeserializeChangesetInfo(reader);

            if (chInfoSerialized == null)
                return;

            chInfo.BranchId = chInfoSerialized.BranchId;
            chInfo.ChangesetId = chInfoSerialized.ChangesetId;
            chInfo.ParentId = chInfoSerialized.ParentId;
            chInfo.Comment = chInfoSerialized.Comment;
            chInfo.Id = chInfoSerialized.Id;
            chInfo.ParentId = chInfoSerialized.ParentId;
            chInfo.Owner = chInfoSerialized.Owner;
            chInfo.RepId = chInfoSerialized.RepId;
            chInfo.UtcTimeStamp = chInfoSerialized.UtcTimeStamp;
            chInfo.GUID = chInfoSerialized.GUID;
        }

        /// <summary>
        /// Branch layout after the header: Name, ParentBranch, Changeset.
        /// </summary>
        public void SerializeBranchInfo(BranchInfo brInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(brInfo, GetTimeStamp(brInfo), writer);

            if (brInfo == null)
                return;

            writer.WriteString(brInfo.Name);
            writer.WriteLong(brInfo.ParentBranch);
            writer.WriteLong(brInfo.Changeset);
        }

        public object DeserializeBranchInfo(PlasticBinaryReader reader)
        {
            RepObjectInfo repObjInfo = DeserializeRepObjectInfo(reader) as RepObjectInfo;

            if (repObjInfo == null)
                return null;

            BranchInfo brInfo = new BranchInfo();

            CopyRepObject(repObjInfo, brInfo);

            brInfo.Name = reader.ReadString();
            brInfo.ParentBranch = reader.ReadInt64();
            brInfo.Changeset = reader.ReadInt64();

            return brInfo;
        }

        /// <summary>
        /// A link adds only its Name after the header.
        /// </summary>
        public void SerializeLinkInfo(LinkInfo lnkInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(lnkInfo, GetTimeStamp(lnkInfo), writer);

            if (lnkInfo == null)
                return;

            writer.WriteString(lnkInfo.Name);
        }

        public object DeserializeLinkInfo(PlasticBinaryReader reader)
        {
            RepObjectInfo repObjInfo = DeserializeRepObjectInfo(reader) as RepObjectInfo;

            if (repObjInfo == null)
                return null;

            LinkInfo lnkInfo = new LinkInfo();

            CopyRepObject(repObjInfo, lnkInfo);

            lnkInfo.Name = reader.ReadString();

            return lnkInfo;
        }

        /// <summary>
        /// Item layout after the header: Name (empty when null), then Type narrowed to a 16-bit
        /// value.
        /// </summary>
        public void SerializeItemInfo(ItemInfo itemInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(itemInfo, GetTimeStamp(itemInfo), writer);

            if (itemInfo == null)
                return;

            if (itemInfo.Name == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(itemInfo.Name);

            writer.WriteShort((short)itemInfo.Type);
        }

        public object DeserializeItemInfo(PlasticBinaryReader reader)
        {
            RepObjectInfo repObjInfo = DeserializeRepObjectInfo(reader) as RepObjectInfo;

            if (repObjInfo == null)
                return null;

            ItemInfo itemInfo = new ItemInfo();

            CopyRepObject(repObjInfo, itemInfo);

            itemInfo.Name = reader.ReadString();
            itemInfo.Type = (EnumItemType)reader.ReadInt16();

            return itemInfo;
        }

        /// <summary>
        /// Changeset comes before Name here, the reverse of the name-first branch layout, so the
        /// reader must keep this order.
        /// </summary>
        public void SerializeMarkerInfo(
            MarkerInfo mkInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(mkInfo, GetTimeStamp(mkInfo), writer);

            if (mkInfo == null)
                return;

            writer.WriteLong(mkInfo.Changeset);
            writer.WriteString(mkInfo.Name);
        }

        public object DeserializeMarkerInfo(PlasticBinaryReader reader)
        {
            RepObjectInfo repObjInfo = DeserializeRepObjectInfo(reader) as RepObjectInfo;

            if (repObjInfo == null)
                return null;

            MarkerInfo mkInfo = new MarkerInfo();

            CopyRepObject(repObjInfo, mkInfo);

            mkInfo.Changeset = reader.ReadInt64();
            mkInfo.Name = reader.ReadString();

            return mkInfo;
        }

        /// <summary>
        /// Decodes into a fresh MarkerInfo and copies its values onto markerInfo. On the null
        /// marker, markerInfo is left as it was.
        /// </summary>
        public void DeserializeMarkerInfo(
            MarkerInfo markerInfo, PlasticBinaryReader reader)
        {
            MarkerInfo mkInfoSerialized = (MarkerInfo)
                DeserializeMarkerInfo(reader);

            if (mkInfoSerialized == null)
                return;

            markerInfo.Changeset = mkInfoSerialized.Changeset;
            markerInfo.Comment = mkInfoSerialized.Comment;
            markerInfo.FIdAcl = mkInfoSerialized.FIdAcl;
            markerInfo.FIdOwner = mkInfoSerialized.FIdOwner;
            markerInfo.GUID = mkInfoSerialized.GUID;
            markerInfo.Id = mkInfoSerialized.Id;
            markerInfo.Name = mkInfoSerialized.Name;
            markerInfo.Owner = mkInfoSerialized.Owner;
            markerInfo.RepId = mkInfoSerialized.RepId;
            markerInfo.UtcTimeStamp = mkInfoSerialized.UtcTimeStamp;
        }

        /// <summary>
        /// Layout: a long id, then either an xlink or a name plus a directory flag, then
        /// DirectoryRevisionId and ItemFSProtection. The id slot holds FileRevisionId for plain
        /// children and CHILD_XLINK_ID for xlinks. A plain child whose FileRevisionId equals -123
        /// would therefore be read back as an xlink.
        /// </summary>
        public static void SerializeChildItem(
            ChildItem childInfo, PlasticBinaryWriter writer)
        {
            bool bIsXlink = ChildXlink.IsChildXlinkInfo(childInfo);

            long iId = CHILD_XLINK_ID;

            if (!bIsXlink)
                iId = childInfo.FileRevisionId;

            writer.WriteLong(iId);

            if (bIsXlink)
            {
                SerializeXlink(ChildXlink.GetXlink(childInfo), writer);
            }
            else
            {
                writer.WriteString(childInfo.Name);
                writer.WriteBool(childInfo.IsDirectory);
            }

            // These trailing fields are written for both kinds of child, after the kind-specific
            // part.
            writer.WriteLong(childInfo.DirectoryRevisionId);
            writer.WriteInt(childInfo.ItemFSProtection);
        }

        /// <summary>
        /// The branch is chosen from the id alone. For example, reading -123 consumes an xlink,
        /// builds a ChildXlink with -1 for both numeric arguments, and then reads the two shared
        /// trailing fields.
        /// </summary>
        public static object DeserializeChildItem(PlasticBinaryReader reader)
        {
            long iId = reader.ReadInt64();

            bool bIsXlink = iId == CHILD_XLINK_ID;

            ChildItem childInfo = null;

            if (bIsXlink)
            {
                Xlink xlink = DeserializeXlink(reader);

                childInfo = new ChildXlink(xlink, -1, -1);
            }
            else
            {
                childInfo = new ChildItem();

                childInfo.FileRevisionId = iId;
                childInfo.Name = reader.ReadString();
                childInfo.IsDirectory = reader.ReadBoolean();
            }

            childInfo.DirectoryRevisionId = reader.ReadInt64();
            childInfo.ItemFSProtection = reader.ReadInt32();
            return childInfo;
        }

        /// <summary>
        /// An attribute adds only its Name after the header.
        /// </summary>
        public void SerializeAttributeInfo(
            AttributeInfo attInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(attInfo, GetTimeStamp(attInfo), writer);

            if (attInfo == null)
                return;

            writer.WriteString(attInfo.Name);
        }

        public object DeserializeAttributeInfo(PlasticBinaryReader reader)
        {
            RepObjectInfo repObjInfo = DeserializeRepObjectInfo(reader) as RepObjectInfo;

            if (repObjInfo == null)
                return null;

            AttributeInfo attInfo = new AttributeInfo();

            CopyRepObject(repObjInfo, attInfo);

            attInfo.Name = reader.ReadString();

            return attInfo;
        }

        /// <summary>
        /// Review layout after the header: Title, assignee, StatusId, TargetId, TargetType as a
        /// short, modified ticks, then mDateClosed.
        /// </summary>
        public void SerializeReviewInfo(ReviewInfo rvwInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(rvwInfo, GetTimeStamp(rvwInfo), writer);

            if (rvwInfo == null)
                return;

            writer.WriteString(rvwInfo.Title);

            // With a cache, the assignee is a 16-bit cache index; without one, it is the raw long
            // FIdAssignee. The reader picks the width from mbSerializeSeid, so the two sides must
            // agree, or every later field is misread.
            if (mSeidCache != null)
            {
                writer.WriteShort(SerializationHelper.GetObjectIdFromCache(
                    rvwInfo.Assignee, mSeidCache));
            }
            else
            {
                writer.WriteLong(rvwInfo.FIdAssignee);
            }

            writer.WriteInt(rvwInfo.StatusId);
            writer.WriteLong(rvwInfo.TargetId);
            writer.WriteShort((short)rvwInfo.TargetType);
            // Both dates are written as unsigned 64-bit values and read back as Int64, then cast.
            // The modified ticks become a DateTime of unspecified kind.
            writer.WriteUlong((ulong)rvwInfo.UtcModifiedTimeStamp.Ticks);
            writer.WriteUlong(rvwInfo.mDateClosed);
        }

        public object DeserializeReviewInfo(PlasticBinaryReader reader)
        {
            RepObjectInfo repObjInfo = DeserializeRepObjectInfo(reader) as RepObjectInfo;

            if (repObjInfo == null)
                return null;

            ReviewInfo rvwInfo = new ReviewInfo();

            CopyRepObject(repObjInfo, rvwInfo);

            rvwInfo.Title = reader.ReadString();

            if (mbSerializeSeid)
            {
                rvwInfo.Assignee = new SEID(reader.ReadInt16().ToString(), false);
            }
            else
            {
                rvwInfo.FIdAssignee = reader.ReadInt64();
            }
            rvwInfo.StatusId = reader.ReadInt32();
            rvwInfo.TargetId = reader.ReadInt64();
            rvwInfo.TargetType = (ObjectType)reader.ReadInt16();

            rvwInfo.UtcModifiedTimeStamp = new DateTime(reader.ReadInt64());
            rvwInfo.mDateClosed = (ulong)reader.ReadInt64();

            return rvwInfo;
        }

        /// <summary>
        /// Review comment layout after the header: ReviewId, RevisionId, LocationSpec.
        /// </summary>
        public void SerializeReviewCommentInfo(
            ReviewCommentInfo commentInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(commentInfo, GetTimeStamp(commentInfo), writer);

            if (commentInfo == null)
                return;

            writer.WriteLong(commentInfo.ReviewId);
            writer.WriteLong(commentInfo.RevisionId);
            writer.WriteString(commentInfo.LocationSpec);
        }

        public object DeserializeReviewCommentInfo(PlasticBinaryReader reader)
        {
            RepObjectInfo repObjInfo = DeserializeRepObjectInfo(reader) as RepObjectInfo;

            if (repObjInfo == null)
                return null;

            ReviewCommentInfo commentInfo = new ReviewCommentInfo();

            CopyRepObject(repObjInfo, commentInfo);

            commentInfo.ReviewId = reader.ReadInt64();
            commentInfo.RevisionId = reader.ReadInt64();
            commentInfo.LocationSpec = reader.ReadString();
            return commentInfo;
        }

        /// <summary>
        /// Layout: GUID, Writable, Root, Name, ChangesetGuid, RepSpec, RelativeRepository,
        /// RelativeServer, expansion rules. A null xlink writes only GUID_FOR_NULL_OBJECT, which
        /// the reader treats as null, so a real xlink must not carry that GUID.
        /// </summary>
        public static void SerializeXlink(Xlink xlink, PlasticBinaryWriter writer)
        {
            if (xlink == null)
            {
                SerializeGUID(GUID_FOR_NULL_OBJECT, writer);
                return;
            }

            SerializeGUID(xlink.GUID, writer);
            writer.WriteBool(xlink.Writable);
            writer.WriteString(xlink.Root);
            writer.WriteString(xlink.Name);
            SerializeGUID(xlink.ChangesetGuid, writer);
            SerializeRepSpec(xlink.RepSpec, writer);
            writer.WriteBool(xlink.RelativeRepository);
            writer.WriteBool(xlink.RelativeServer);
            SerializeExpansionRules(xlink.ExpansionRules, writer);
        }

        /// <summary>
        /// A 16-bit count prefix keeps null and empty lists distinct. Null writes -1, while an
        /// empty list writes 0 and reads back as an empty List. Each rule then writes Branch,
        /// TargetBranch and the user-defined flag.
        /// </summary>
        static void SerializeExpansionRules(
            IList<ExpansionRule> expansionRules, PlasticBinaryWriter writer)
        {
            if (expansionRules == null)
            {
                writer.WriteShort(-1);
                return;
            }

            writer.WriteShort((short)expansionRules.Count);
            foreach (ExpansionRule expansionRule in expansionRules)
            {
                SerializeGUID(expansionRule.Branch, writer);
                SerializeGUID(expansionRule.TargetBranch, writer);
                writer.WriteBool(expansionRule.bIsUserDefined);
            }
        }

        /// <summary>
        /// The first GUID is both the xlink's identity and the null test. On the marker, nothing
        /// else is read.
        /// </summary>
        public static Xlink DeserializeXlink(PlasticBinaryReader reader)
        {
            Guid id = DeserializeGUID(reader);

            if (id == GUID_FOR_NULL_OBJECT)
                return null;

            Xlink xlink = new Xlink();

            xlink.GUID = id;
            xlink.Writable = reader.ReadBoolean();
            xlink.Root = reader.ReadString();
            xlink.Name = reader.ReadString();
            xlink.ChangesetGuid = DeserializeGUID(reader);
            xlink.RepSpec = DeserializeRepSpec(reader);
            xlink.RelativeRepository = reader.ReadBoolean();
            xlink.RelativeServer = reader.ReadBoolean();
            xlink.ExpansionRules = DeserializeExpansionRules(reader);

            return xlink;
        }

        /// <summary>
        /// Any negative count yields null. For example, a count of 2 reads two rules, each as GUID,
        /// GUID, bool in that order.
        /// </summary>
        static IList<ExpansionRule> DeserializeExpansionRules(
            PlasticBinaryReader reader)
        {
            short iCount = reader.ReadInt16();

            if (iCount < 0)
                return null;

            IList<ExpansionRule> expansionRules =
                new List<ExpansionRule>(iCount);

            for (int i = 0; i < iCount; i++)
            {
                ExpansionRule expansionRule = new ExpansionRule();

                expansionRule.Branch = DeserializeGUID(reader);
                expansionRule.TargetBranch = DeserializeGUID(reader);
                expansionRule.bIsUserDefined = reader.ReadBoolean();

                expansionRules.Add(expansionRule);
            }

            return expansionRules;
        }

        /// <summary>
        /// Guid.ToByteArray always yields 16 bytes, which matches the fixed GUID_LENGTH read in
        /// DeserializeGUID.
        /// </summary>
        public static void SerializeGUID(Guid guid, PlasticBinaryWriter writer)
        {
            writer.WriteBytes(guid.ToByteArray());
        }

        public static Guid DeserializeGUID(PlasticBinaryReader reader)
        {
            byte[] data = reader.ReadBytes(GUID_LENGTH);
            return new Guid(data);
        }

        /// <summary>
        /// Writes a status byte and then type-specific fields. A null difference writes nothing,
        /// not even a marker, so callers must record presence themselves, as the merge-conflict
        /// code does with its bool flags.
        /// </summary>
        public void SerializeDifference(Difference diff, PlasticBinaryWriter writer)
        {
            if (diff == null) return;

            writer.WriteByte(GetStatusToSerialize(diff));

            // DiffMoved and DiffXlinkChanged are tested first. Anything else is cast to
            // DiffChanged, and that cast throws InvalidCastException for any other Difference
            // subtype.
            if (diff is DiffMoved)
            {
                SerializeDiffMoved((DiffMoved)diff, writer);
                return;
            }

            if (diff is DiffXlinkChanged)
            {
                SerializeDiffXlinkChanged((DiffXlinkChanged)diff, writer);
                return;
            }

            SerializeDiffChanged((DiffChanged)diff, writer);
        }

        /// <summary>
        /// Layout: revision, its protection, path, parent item id, base revision, base protection.
        /// Either revision may be null, which writes the header marker.
        /// </summary>
        void SerializeDiffChanged(DiffChanged diff, PlasticBinaryWriter writer)
        {
            SerializeRevisionInfo(diff.RevInfo, writer);
            writer.WriteInt(diff.ItemFSProtection);
            writer.WriteString(diff.Path);
            writer.WriteLong(diff.ParentItemId);

            SerializeRevisionInfo(diff.Base, writer);
            writer.WriteInt(diff.BaseItemFSProtection);
        }

        /// <summary>
        /// Both revisions come first, then one shared protection value, then the source and
        /// destination path/parent pairs. This differs from the interleaved DiffChanged order, and
        /// the reader mirrors it.
        /// </summary>
        void SerializeDiffMoved(DiffMoved diff, PlasticBinaryWriter writer)
        {
            SerializeRevisionInfo(diff.SrcRevInfo, writer);
            SerializeRevisionInfo(diff.DstRevInfo, writer);
            writer.WriteInt(diff.ItemFSProtection);
            writer.WriteString(diff.SrcPath);
            writer.WriteLong(diff.SrcParentItemId);
            writer.WriteString(diff.DstPath);
            writer.WriteLong(diff.DstParentItemId);
        }
        /// <summary>
        /// Mirrors the DiffChanged layout, with xlinks in place of revisions. Null xlinks are
        /// written as the GUID marker.
        /// </summary>
        void SerializeDiffXlinkChanged(
            DiffXlinkChanged diff, PlasticBinaryWriter writer)
        {
            SerializeXlink(diff.Xlink, writer);
            writer.WriteInt(diff.ItemFSProtection);
            writer.WriteString(diff.Path);
            writer.WriteLong(diff.ParentItemId);

            SerializeXlink(diff.BaseXlink, writer);
            writer.WriteInt(diff.BaseItemFSProtection);
        }

        /// <summary>
        /// Xlink differences get codes from DiffSerializedNodeStatus, so the reader can tell them
        /// apart from plain ones using only this byte. For example, an added xlink writes 201.
        /// Every other difference writes its status cast to byte.
        /// </summary>
        byte GetStatusToSerialize(Difference diff)
        {
            byte status;

            if (diff is DiffXlinkChanged)
            {
                switch (diff.Status)
                {
                    case Difference.DiffNodeStatus.Added:
                        status = (byte)
                            DiffSerializedNodeStatus.AddedXlink;
                        break;
                    case Difference.DiffNodeStatus.Deleted:
                        status = (byte)
                            DiffSerializedNodeStatus.DeletedXlink;
                        break;
                    case Difference.DiffNodeStatus.Changed:
                        status = (byte)
                            DiffSerializedNodeStatus.ChangedXlink;
                        break;
                    // Only Added, Deleted and Changed have xlink codes. Any other status on an
                    // xlink difference throws before anything past the status byte is written.
                    default:
                        throw new NotImplementedException(string.Format(
                            "The status {0} is not supported for xlinks",
                            diff.Status.ToString()));
                }
            }
            else
            {
                status = (byte)diff.Status;
            }

            return status;
        }

        /// <summary>
        /// Any exception while reading or decoding the status byte, including an unknown code,
        /// makes this return null. By then the byte has been consumed, and the difference's
        /// remaining fields are left unread.
        /// </summary>
        public object DeserializeDifference(PlasticBinaryReader reader)
        {
            Difference.DiffNodeStatus status;
            bool bXlink;
            try
            {
                status = GetSerializedStatus(reader.ReadByte(), out bXlink);
            }
            catch
            {
                return null;
            }

            // The xlink branch of GetSerializedStatus yields only Changed, Added or Deleted, so a
            // Moved status always comes with bXlink false.
            if (status == Difference.DiffNodeStatus.Moved)
            {
                return DeserializeDiffMoved(reader);
            }

            if (bXlink)
            {
                return DeserializeDiffXlinkChanged(reader, status);
            }

            return DeserializeDiffChanged(reader, status);
        }

        /// <summary>
        /// Reads in the DiffChanged writer's order. Either revision comes back null when its header
        /// held the marker, and it is passed to the constructor that way.
        /// </summary>
        object DeserializeDiffChanged(
            PlasticBinaryReader reader, Difference.DiffNodeStatus status)
        {
            RevisionInfo revInfo = (RevisionInfo)DeserializeRevisionInfo(reader);
            int revInfoFSPerm = reader.ReadInt32();
            string path = reader.ReadString();
            long parent = reader.ReadInt64();

            RevisionInfo baseRevInfo = (RevisionInfo)DeserializeRevisionInfo(reader);
            int baseRevInfoFSPerm = reader.ReadInt32();

            return new DiffChanged(revInfo, revInfoFSPerm, path, parent,
                status, baseRevInfo, baseRevInfoFSPerm);
        }

        object DeserializeDiffXlinkChanged(
            PlasticBinaryReader reader, Difference.DiffNodeStatus status)
        {
            Xlink revInfo = DeserializeXlink(reader);
            int revInfoFSPerm = reader.ReadInt32();
            string path = reader.ReadString();
            long parent = reader.ReadInt64();

            Xlink baseRevInfo = DeserializeXlink(reader);
            int baseRevInfoFSPerm = reader.ReadInt32();
            return new DiffXlinkChanged(revInfo, revInfoFSPerm, path, parent,
                status, baseRevInfo, baseRevInfoFSPerm);
        }

        /// <summary>
        /// Reads both revisions, then the shared protection value, then the source and destination
        /// path/parent pairs, matching SerializeDiffMoved.
        /// </summary>
        object DeserializeDiffMoved(PlasticBinaryReader reader)
        {
            RevisionInfo srcRevInfo = (RevisionInfo)DeserializeRevisionInfo(reader);

            RevisionInfo dstRevInfo = (RevisionInfo)DeserializeRevisionInfo(reader);

            int itemFSProtection = reader.ReadInt32();

            string srcPath = reader.ReadString();
            long srParent = reader.ReadInt64();

            string dstPath = reader.ReadString();
            long dstrParent = reader.ReadInt64();

            return new DiffMoved(
                srcRevInfo, dstRevInfo, itemFSProtection,
                srcPath, srParent, dstPath, dstrParent);
        }

        /// <summary>
        /// Values defined in DiffNodeStatus take precedence, so the xlink codes must never coincide
        /// with a defined value, or an xlink difference would decode as a plain one. For example,
        /// an undefined byte 203 maps to Changed with bXlink set to true.
        /// </summary>
        Difference.DiffNodeStatus GetSerializedStatus(byte bstatus, out bool bXlink)
        {
            bool isDefined = Enum.IsDefined(typeof(Difference.DiffNodeStatus), bstatus);
            Difference.DiffNodeStatus status;
            if (isDefined)
            {
                bXlink = false;
                status = (Difference.DiffNodeStatus)bstatus;
            }
            else
            {
                DiffSerializedNodeStatus nodeType = (DiffSerializedNodeStatus)bstatus;
                bXlink = true;
                switch (nodeType)
                {
                    case DiffSerializedNodeStatus.ChangedXlink:
                        status = Difference.DiffNodeStatus.Changed;
                        break;
                    case DiffSerializedNodeStatus.AddedXlink:
                        status = Difference.DiffNodeStatus.Added;
                        break;
                    case DiffSerializedNodeStatus.DeletedXlink:
                        status = Difference.DiffNodeStatus.Deleted;
                        break;
                    default:
                        throw new NotImplementedException(string.Format(
                            "The status {0} is not supported for xlinks",
                            nodeType.ToString()));
                }
            }

            return status;
        }

        /// <summary>
        /// Layout: type byte, SrcDiff, a presence flag and DstDiff, then type-specific data.
        /// IntermediateFileConflict is tested before FileConflict, and RenameResolutionConflict
        /// before the DirectoryConflict fallback, because each is passed to the later type's
        /// serializer and so derives from it. Reversing the checks would drop their extra fields. A
        /// null conflict writes nothing.
        /// </summary>
        internal void SerializeMergeConflict(
            MergeConflict conflict, PlasticBinaryWriter writer)
        {
            if (conflict == null) return;

            writer.WriteByte(MergeConflictBuilder.GetTypeToSerialize(conflict));

            if (conflict is IntermediateFileConflict)
            {
                SerializeIntermediateFileConflict((IntermediateFileConflict)conflict, writer);
                return;
            }

            if (conflict is FileConflict)
            {
                SerializeFileConflict((FileConflict)conflict, writer);
                return;
            }

            if (conflict is RenameResolutionConflict)
            {
                SerializeRenameResolutionConflict((RenameResolutionConflict)conflict, writer);
                return;
            }

            // Every conflict type not matched above is cast to DirectoryConflict.
            SerializeDirectoryConflict((DirectoryConflict)conflict, writer);
        }

        void SerializeIntermediateFileConflict(
            IntermediateFileConflict conflict, PlasticBinaryWriter writer)
        {
            SerializeFileConflict(conflict, writer);
            // The result revision follows only when its flag is true, and the reader checks the
            // same flag.
            bool bResultRevInfo = conflict.ResultRevision != null;
            writer.WriteBool(bResultRevInfo);

            if (!bResultRevInfo) return;
            SerializeRevisionInfo(conflict.ResultRevision, writer);
        }

        void SerializeFileConflict(FileConflict conflict, PlasticBinaryWriter writer)
        {
            SerializeMergeConflictBase(conflict, writer);

            // A composed conflict is written as a complete nested conflict, type byte included, so
            // the reader recurses through DeserializeMergeConflict.
            bool bComposed = conflict.Composed != null;

            writer.WriteBool(bComposed);

            if (!bComposed) return;

            SerializeMergeConflict(conflict.Composed, writer);
        }

        void SerializeRenameResolutionConflict(
            RenameResolutionConflict conflict, PlasticBinaryWriter writer)
        {
            SerializeDirectoryConflict(conflict, writer);

            // The rename to apply is a full difference preceded by a presence flag, because a null
            // difference would otherwise write nothing.
            bool bDestinationRename = conflict.DestinationRenameToApply != null;
            writer.WriteBool(bDestinationRename);

            if (!bDestinationRename) return;

            SerializeDifference(conflict.DestinationRenameToApply, writer);
        }

        void SerializeDirectoryConflict(
            DirectoryConflict conflict, PlasticBinaryWriter writer)
        {
            // Only the presence of OpToApply and OpToUndo is stored, not the differences
            // themselves. The reader restores them as SrcDiff and DstDiff respectively.
            bool bIsResolutionDiffSrc = conflict.OpToApply != null;
            bool bIsResolutionDiffDst = conflict.OpToUndo != null;

            SerializeMergeConflictBase(conflict, writer);

            writer.WriteBool(bIsResolutionDiffSrc);
            writer.WriteBool(bIsResolutionDiffDst);
            writer.WriteBool(conflict.IsResolved());
        }

        void SerializeMergeConflictBase(
            MergeConflict conflict, PlasticBinaryWriter writer)
        {
            // SrcDiff is written without a presence flag, and the reader always decodes one
            // difference here, so SrcDiff must be non-null.
            SerializeDifference(conflict.SrcDiff, writer);

            bool bDstDiff = conflict.DstDiff != null;

            writer.WriteBool(bDstDiff);

            if (!bDstDiff) return;

            SerializeDifference(conflict.DstDiff, writer);
        }

        /// <summary>
        /// Reads the shared prefix before the concrete type is known, because the builder needs
        /// both differences to construct the conflict.
        /// </summary>
        internal object DeserializeMergeConflict(PlasticBinaryReader reader)
        {
            byte conflictType = reader.ReadByte();

            Difference srcDiff = (Difference)DeserializeDifference(reader);

            Difference dstDiff = null;
            bool bHasDstDiff = reader.ReadBoolean();
            if (bHasDstDiff)
                dstDiff = (Difference)DeserializeDifference(reader);

            MergeConflict conflict;
            // Unknown type codes and differences of the wrong subtype for the code both throw
            // inside the builder. In either case null is returned, with the type-specific data
            // still unread.
            try
            {
                conflict = MergeConflictBuilder.GetMergeConflictFromSerializedType(
                    conflictType, srcDiff, dstDiff);
            }
            catch
            {
                return null;
            }

            // Uses the same subclass-first order as the writer, so each type's extra fields are
            // read.
            if (conflict is IntermediateFileConflict)
            {
                DeserializeIntermediateFileConflict((IntermediateFileConflict)conflict, reader);
                return conflict;
            }

            if (conflict is FileConflict)
            {
                DeserializeFileConflict((FileConflict)conflict, reader);
                return conflict;
            }

            if (conflict is RenameResolutionConflict)
            {
                DeserializeRenameResolutionConflict((RenameResolutionConflict)conflict, reader);
                return conflict;
            }

            DeserializeDirectoryConflict((DirectoryConflict)conflict, reader);
            return conflict;
        }

        void DeserializeIntermediateFileConflict(
            IntermediateFileConflict conflict, PlasticBinaryReader reader)
        {
            DeserializeFileConflict(conflict, reader);

            bool bResultRevInfo = reader.ReadBoolean();

            if (!bResultRevInfo) return;

            conflict.SetResultRevision((RevisionInfo)DeserializeRevisionInfo(reader));
        }

        /// <summary>
        /// A composed conflict that decodes as anything other than a FileConflict, including null
        /// from a failed builder, throws CmException. The message names the outer conflict's type.
        /// </summary>
        void DeserializeFileConflict(FileConflict conflict, PlasticBinaryReader reader)
        {
            bool bComposed = reader.ReadBoolean();

            if (!bComposed) return;

            MergeConflict composed = (MergeConflict)DeserializeMergeConflict(reader);
            if (!(composed is FileConflict))
            {
                throw new CmException(string.Format(
                    "The merge conflict composed type {0} is not supported.",
                    conflict.GetType()));
            }

            conflict.SetComposedConflict((FileConflict)composed);
        }

        void DeserializeRenameResolutionConflict(
            RenameResolutionConflict conflict, PlasticBinaryReader reader)
        {
            DeserializeDirectoryConflict(conflict, reader);

            bool bDestinationRename = reader.ReadBoolean();

            if (!bDestinationRename) return;

            // The cast requires the nested difference to be a DiffMoved. A null result passes the
            // cast unchanged.
            conflict.DestinationRenameToApply = (DiffMoved)DeserializeDifference(reader);
        }

        /// <summary>
        /// Reads the three flags in the writer's order. OpToApply and OpToUndo are rebuilt from the
        /// differences already given to the constructor.
        /// </summary>
        void DeserializeDirectoryConflict(
            DirectoryConflict conflict, PlasticBinaryReader reader)
        {
            bool bIsResolutionDiffSrc = reader.ReadBoolean();
            if (bIsResolutionDiffSrc) conflict.OpToApply = conflict.SrcDiff;

            bool bIsResolutionDiffDst = reader.ReadBoolean();
            if (bIsResolutionDiffDst) conflict.OpToUndo = conflict.DstDiff;

            conflict.SetIsResolved(reader.ReadBoolean());
        }

        /// <summary>
        /// Maps conflict classes to a type byte and back. Both methods and the enum must stay in
        /// step, with each code handled in both directions.
        /// </summary>
        static class MergeConflictBuilder
        {
            /// <summary>
            /// Where classes derive from one another, checks must run from most to least specific;
            /// IntermediateFileConflict must precede FileConflict. Unlisted types throw
            /// CmException, so a new conflict class needs a code here and a case in the reverse
            /// mapping.
            /// </summary>
            internal static byte GetTypeToSerialize(MergeConflict conflict)
            {
                if (conflict is IntermediateFileConflict)
                    return (byte)MergeConflictSerializedType.IntermediateFileConflict;

                if (conflict is FileConflict)
                    return (byte)MergeConflictSerializedType.FileConflict;

                if (conflict is EvilTwinConflict)
                    return (byte)MergeConflictSerializedType.EvilTwinConflict;

                if (conflict is AddMoveConflict)
                    return (byte)MergeConflictSerializedType.AddMoveConflict;

                if (conflict is WritableXlinkConflict)
                    return (byte)MergeConflictSerializedType.WritableXlinkConflict;

                if (conflict is ReadonlyXlinkConflict)
                    return (byte)MergeConflictSerializedType.ReadonlyXlinkConflict;

                if (conflict is DivergentMoveConflict)
                    return (byte)MergeConflictSerializedType.DivergentMoveConflict;

                if (conflict is CycleMoveConflict)
                    return (byte)MergeConflictSerializedType.CycleMoveConflict;

                if (conflict is ChangeDeleteConflict)
                    return (byte)MergeConflictSerializedType.ChangeDeleteConflict;

                if (conflict is LoadedTwiceConflict)
                    return (byte)MergeConflictSerializedType.LoadedTwiceConflict;

                if (conflict is MoveSourceDeleteConflict)
                    return (byte)MergeConflictSerializedType.MoveSourceDeleteConflict;

                if (conflict is MoveDeleteConflict)
                    return (byte)MergeConflictSerializedType.MoveDeleteConflict;

                throw new CmException(string.Format(
                    "The merge conflict type {0} is not supported for serialization",
                    conflict.GetType()));
            }

            /// <summary>
            /// Casts the differences to the concrete types each constructor takes, and a mismatch
            /// throws InvalidCastException. For example, code 207 builds a DivergentMoveConflict
            /// and needs both differences to be DiffMoved or null.
            /// </summary>
            internal static MergeConflict GetMergeConflictFromSerializedType(
                byte bType, Difference srcDiff, Difference dstDiff)
            {
                switch ((MergeConflictSerializedType)bType)
                {
                    case MergeConflictSerializedType.IntermediateFileConflict:
                        return new IntermediateFileConflict(
                            (DiffChanged)srcDiff, (DiffChanged)dstDiff);
                    case MergeConflictSerializedType.FileConflict:
                        return new FileConflict(
                            (DiffChanged)srcDiff, (DiffChanged)dstDiff);
                    case MergeConflictSerializedType.EvilTwinConflict:
                        return new EvilTwinConflict(srcDiff, dstDiff);
                    case MergeConflictSerializedType.AddMoveConflict:
                        return new AddMoveConflict(srcDiff, dstDiff);
                    case MergeConflictSerializedType.WritableXlinkConflict:
                        return new WritableXlinkConflict(
                            (DiffXlinkChanged)srcDiff, (DiffXlinkChanged)dstDiff);
                    case MergeConflictSerializedType.ReadonlyXlinkConflict:
                        return new ReadonlyXlinkConflict(
                            (DiffXlinkChanged)srcDiff, (DiffXlinkChanged)dstDiff);
                    case MergeConflictSerializedType.DivergentMoveConflict:
                        return new DivergentMoveConflict(
                            (DiffMoved)srcDiff, (DiffMoved)dstDiff);
                    case MergeConflictSerializedType.CycleMoveConflict:
                        return new CycleMoveConflict(
                            (DiffMoved)srcDiff, (DiffMoved)dstDiff);
                    case MergeConflictSerializedType.ChangeDeleteConflict:
                        return new ChangeDeleteConflict(
                            (DiffChanged)srcDiff, (DiffChanged)dstDiff);
                    case MergeConflictSerializedType.LoadedTwiceConflict:
                        return new LoadedTwiceConflict(
                            (DiffChanged)srcDiff, (DiffChanged)dstDiff);
                    case MergeConflictSerializedType.MoveSourceDeleteConflict:
                        return new MoveSourceDeleteConflict(srcDiff, dstDiff);
                    case MergeConflictSerializedType.MoveDeleteConflict:
                        return new MoveDeleteConflict(srcDiff, dstDiff);
                    default:
                        throw new CmException(string.Format(
                            "The merge conflict type {0} is not " +
                            "supported for serialization", bType.ToString()));
                }
            }

            /// <summary>
            /// These values are stored in the stream, so changing one makes existing bytes decode
            /// as a different conflict type.
            /// </summary>
            enum MergeConflictSerializedType : byte
            {
                IntermediateFileConflict = 201,
                FileConflict = 202,
                EvilTwinConflict = 203,
                AddMoveConflict = 204,
                WritableXlinkConflict = 205,
                ReadonlyXlinkConflict = 206,
                DivergentMoveConflict = 207,
                CycleMoveConflict = 208,
                ChangeDeleteConflict = 209,
                LoadedTwiceConflict = 210,
                MoveSourceDeleteConflict = 211,
                MoveDeleteConflict = 212,
            }
        }

        /// <summary>
        /// Written in place of a null xlink and compared against on read, so the value must stay
        /// fixed for both sides to agree.
        /// </summary>
        internal static Guid GUID_FOR_NULL_OBJECT = Guid.Empty;

        /// <summary>
        /// The byte count of a Guid's binary form. DeserializeGUID reads exactly this many bytes.
        /// </summary>
        const int GUID_LENGTH = 16;

        /// <summary>
        /// These defaults are always replaced by the constructor's arguments.
        /// </summary>
        bool mbSerializeRepId = true;
        bool mbSerializeSeid = true;

        /// <summary>
        /// Supplied by the caller and consulted only through
        /// SerializationHelper.GetObjectIdFromCache for owner and assignee indexes. Whether it is
        /// null alone decides if those indexes are written.
        /// </summary>
        Hashtable mSeidCache;

        /// <summary>
        /// Placed in a ChildItem's id slot to mark an xlink child, so plain children must not use
        /// this id.
        /// </summary>
        const long CHILD_XLINK_ID = -123L;

        /// <summary>
        /// Status bytes for xlink differences. They must not equal any defined DiffNodeStatus
        /// value, because GetSerializedStatus checks that enum first.
        /// </summary>
        enum DiffSerializedNodeStatus : byte
        {
            AddedXlink = 201,
            DeletedXlink = 202,
            ChangedXlink = 203,
        }
    }
}
