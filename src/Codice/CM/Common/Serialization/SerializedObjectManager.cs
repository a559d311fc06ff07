/*
 * Converts repository objects (revisions, changesets, branches, links, items, markers, attributes
 * and review comments), child items, xlinks, tree differences and merge conflicts to and from a
 * binary stream through PlasticBinaryWriter and PlasticBinaryReader. Each repository object record
 * begins with a common header written by SerializeRepObjectInfo. A header whose id is
 * ID_FOR_NULL_OBJECT stands for a null object, so every reader checks that id before it reads its
 * own fields. Instance methods use the SEID cache and the two flags fixed in the constructor,
 * while the static overloads take them as arguments. Fields carry no tags and are read purely by
 * position, so a reader must be given the same flags and options the writer used. A merge conflict
 * is written as a type byte, its source and destination differences and a type-specific tail, and
 * a file conflict's tail can nest another whole conflict.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Its only state is the cache and the two flags set at construction, so one instance serves a
    /// whole stream that is written or read with a single configuration.
    /// </summary>
    public class SerializedObjectManager
    {
        /// <summary>
        /// Written in place of the Int64 id when the object is null, with nothing after it; each
        /// Deserialize*Info method returns null, or leaves its target untouched, when it reads this
        /// id back.
        /// </summary>
        internal const long ID_FOR_NULL_OBJECT = -5;
        internal const long ID_FOR_NONNULL_OBJECT = -7;

        /// <summary>
        /// seidCache may be null, in which case headers carry no owner and GetSeidIndex returns -1.
        /// bSerializeRepId adds the eight-byte RepId to every header, and bSerializeSeid tells the
        /// readers to expect the Int16 owner index. Writer and reader stay aligned only when a
        /// non-null cache is paired with bSerializeSeid true and a null cache with false.
        /// </summary>
        internal SerializedObjectManager(
            Dictionary<SEID, short> seidCache,
            bool bSerializeRepId,
            bool bSerializeSeid)
        {
            mSeidCache = seidCache;
            mbSerializeRepId = bSerializeRepId;
            mbSerializeSeid = bSerializeSeid;
        }

        /// <summary>
        /// Reports the constructor flag that tells readers whether owner indexes are in the stream;
        /// it does not check whether a cache was supplied.
        /// </summary>
        internal bool HasToSerializeSeid()
        {
            return mbSerializeSeid;
        }

        /// <summary>
        /// With no cache there is no index to hand out, so -1 is returned. Otherwise the lookup
        /// goes to SerializeSeids.GetOrAddSeidIndexFromCache with the same dictionary the headers
        /// use, so the indexes agree with those this instance writes.
        /// </summary>
        internal short GetSeidIndex(SEID seid)
        {
            if (mSeidCache == null)
                return -1;

            return SerializeSeids.GetOrAddSeidIndexFromCache(seid, mSeidCache);
        }

        /// <summary>
        /// Instance form of the header writer: the timestamp comes from the object itself, and the
        /// cache and RepId flag come from the constructor.
        /// </summary>
        internal void SerializeRepObjectInfo(RepObjectInfo repObjInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                repObjInfo, GetTimeStamp(repObjInfo), writer,
                mSeidCache, mbSerializeRepId);
        }

        /// <summary>
        /// Header layout: Int64 Id, then the Comment string, then an Int16 owner index only when
        /// seidCache is non-null, then the two UInt32 parts of the RepId only when bSerializeRepId
        /// is set, then eight bytes of timestamp ticks. For a null object only the Int64 -5 is
        /// written, so its header is just eight bytes.
        /// </summary>
        internal static void SerializeRepObjectInfo(
            RepObjectInfo repObjInfo, DateTime timestamp, PlasticBinaryWriter writer,
            Dictionary<SEID, short> seidCache, bool bSerializeRepId)
        {
            if (repObjInfo == null)
            {
                writer.WriteInt64(ID_FOR_NULL_OBJECT);
                return;
            }

            writer.WriteInt64(repObjInfo.Id);
            // A null comment is written as an empty string, so it reads back as an empty string
            // rather than null.
            if (repObjInfo.Comment == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(repObjInfo.Comment);

            // The owner is written as a two-byte cache index, not as the full SEID that
            // SerializeClientSideRepositoryInfo writes for repositories.
            if (seidCache != null)
                writer.WriteInt16(SerializeSeids.GetOrAddSeidIndexFromCache(repObjInfo.Owner, seidCache));

            if (bSerializeRepId)
                SerializeRepId(repObjInfo.RepId, writer);

            // The timestamp is taken from the parameter, not from repObjInfo.UtcTimeStamp, so a
            // caller can write a different value; the instance overloads pass GetTimeStamp of the
            // object.
            writer.WriteUInt64((UInt64)timestamp.Ticks);
        }

        internal void DeserializeRepObjectInfo(
            RepObjectInfo repObjInfo, PlasticBinaryReader reader)
        {
            DeserializeRepObjectInfo(
                repObjInfo, reader,
                mbSerializeSeid, mbSerializeRepId);
        }

        /// <summary>
        /// Reads the header written by SerializeRepObjectInfo field by field. The reader decides
        /// whether an owner index is present from bUseSeidCache, while the writer decided from
        /// seidCache != null, so this flag must match whether the writer had a cache. On the null
        /// marker only Id is set, and the other fields keep their previous values.
        /// </summary>
        internal static void DeserializeRepObjectInfo(
            RepObjectInfo repObjInfo, PlasticBinaryReader reader,
            bool bUseSeidCache, bool bSerializeRepId)
        {
            repObjInfo.Id = reader.ReadInt64();
            // Stop here because a null record carries no more bytes; callers test Id to turn the
            // partly filled object into null.
            if (repObjInfo.Id == ID_FOR_NULL_OBJECT)
                return;

            repObjInfo.Comment = reader.ReadString();

            // The stream holds only the numeric index, so the SEID built here wraps its decimal
            // text; for example index 3 becomes an SEID over "3".
            if (bUseSeidCache)
                repObjInfo.Owner = new SEID(reader.ReadInt16().ToString(), false);

            // When no RepId is on the wire the field is set to RepId.Invalid, so a value left on a
            // reused object cannot remain.
            if (bSerializeRepId)
                repObjInfo.RepId = DeserializeRepId(reader);
            else
                repObjInfo.RepId = RepId.Invalid;

            // The ticks were written unsigned and are read signed, and the two agree for any tick
            // count a DateTime can hold. new DateTime(long) gives DateTimeKind.Unspecified,
            // whatever the property's name suggests.
            long timestamp = reader.ReadInt64();
            repObjInfo.UtcTimeStamp = new DateTime(timestamp);
        }

        /// <summary>
        /// Copies the five header fields from one object to another; a null source leaves the
        /// target as it is. Reference-typed values are assigned, not cloned, so both objects then
        /// share them.
        /// </summary>
        internal static void CopyRepObject(RepObjectInfo repObjInfo, RepObjectInfo target)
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
        /// A RepId takes eight bytes: Id first, then DeprecatedModuleId, each as a UInt32.
        /// </summary>
        internal static void SerializeRepId(
            RepId repId, PlasticBinaryWriter writer)
        {
            writer.WriteUInt32(repId.Id);
            writer.WriteUInt32(repId.DeprecatedModuleId);
        }

        /// <summary>
        /// C# evaluates arguments left to right, so the first UInt32 read becomes Id and the second
        /// becomes DeprecatedModuleId, which matches the order in SerializeRepId.
        /// </summary>
        internal static RepId DeserializeRepId(PlasticBinaryReader reader)
        {
            return new RepId(reader.ReadUInt32(), reader.ReadUInt32());
        }

        /// <summary>
        /// Convenience overload that takes the timestamp from revInfo; a null revision gives
        /// DateTime.MinValue, but in that case only the null marker is written.
        /// </summary>
        internal void SerializeRevisionInfo(
            RevisionInfo revInfo, bool bIncludeGuid,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeRevisionInfo(revInfo, GetTimeStamp(revInfo), bIncludeGuid, hashInfoSerializationOptions, writer);
        }

        /// <summary>
        /// Returning DateTime.MinValue for null means callers need not check for null first; the
        /// value is never written, because a null object serializes as the marker alone.
        /// </summary>
        internal static DateTime GetTimeStamp(RepObjectInfo repObjInfo)
        {
            if (repObjInfo == null)
                return DateTime.MinValue;

            return repObjInfo.UtcTimeStamp;
        }

        /// <summary>
        /// After the header, and only for a non-null revision, the fields are: an optional GUID,
        /// BranchId, Changeset, the hash in the format set by hashInfoSerializationOptions, ItemId,
        /// ParentId, Size and Type as an Int16. Neither bSerializeGuid nor the hash options are
        /// recorded in the stream, so DeserializeRevisionInfo must be called with the same values.
        /// </summary>
        internal void SerializeRevisionInfo(
            RevisionInfo revInfo, DateTime timestamp, bool bSerializeGuid,
            SerializeHashInfo.Options hashInfoSerializationOptions, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(revInfo, timestamp, writer, mSeidCache, mbSerializeRepId);

            if (revInfo == null)
                return;

            if (bSerializeGuid)
                SerializeGUID(revInfo.GUID, writer);
            writer.WriteInt64(revInfo.BranchId);
            writer.WriteInt64(revInfo.Changeset);
            SerializeHashInfo.Serialize(
                revInfo.Hash, hashInfoSerializationOptions, writer);
            writer.WriteInt64(revInfo.ItemId);
            writer.WriteInt64(revInfo.ParentId);
            writer.WriteInt64(revInfo.Size);
            writer.WriteInt16((Int16)revInfo.Type);
        }

        /// <summary>
        /// Returns null for the null marker, so a null revision written by SerializeRevisionInfo
        /// comes back as null, including inside the differences read later in this class.
        /// </summary>
        internal RevisionInfo DeserializeRevisionInfo(
            bool bIncludeGuid, SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            RevisionInfo revInfo = new RevisionInfo();

            DeserializeRepObjectInfo(revInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (revInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            if (bIncludeGuid)
                revInfo.GUID = DeserializeGUID(reader);
            revInfo.BranchId = reader.ReadInt64();
            revInfo.Changeset = reader.ReadInt64();
            revInfo.Hash = SerializeHashInfo.Deserialize(hashInfoSerializationOptions, reader);
            revInfo.ItemId = reader.ReadInt64();
            revInfo.ParentId = reader.ReadInt64();
            revInfo.Size = reader.ReadInt64();
            revInfo.Type = (EnumRevisionType)reader.ReadInt16();
            return revInfo;
        }

        /// <summary>
        /// Client-side repository layout: the full SEID through SerializedSecurityObjectManager
        /// (not a cache index), the RepId, the name, the server and the GUID. The repository type
        /// is not written.
        /// </summary>
        internal static void SerializeClientSideRepositoryInfo(
            RepositoryInfo repInfo, PlasticBinaryWriter writer)
        {
            SerializedSecurityObjectManager.SerializeSEID(repInfo.Owner, writer);
            SerializeRepId(repInfo.Id, writer);
            writer.WriteString(repInfo.Name);
            string server = repInfo.Server;
            writer.WriteString(server);
            SerializeGUID(repInfo.GUID, writer);
        }

        /// <summary>
        /// Reads the fields in the order the writer used; since the type is not on the wire, the
        /// result is built with RepositoryType.Unknown.
        /// </summary>
        internal static RepositoryInfo DeserializeClientSideRepositoryInfo(PlasticBinaryReader reader)
        {
            SEID owner = SerializedSecurityObjectManager.DeserializeSEID(reader);
            RepId id = DeserializeRepId(reader);
            string name = reader.ReadString();
            string server = reader.ReadString();

            Guid guid = DeserializeGUID(reader);
            return RepositoryInfo.CreateRepositoryInfoFromNetwork(
                id, name, server, guid, RepositoryType.Unknown, owner);
        }

        /// <summary>
        /// Only the name and server are written, in that order, and DeserializeRepSpec rebuilds the
        /// spec from them.
        /// </summary>
        internal static void SerializeRepSpec(
            RepositorySpec repSpec, PlasticBinaryWriter writer)
        {
            writer.WriteString(repSpec.Name);
            writer.WriteString(repSpec.Server);
        }

        /// <summary>
        /// Left-to-right argument evaluation makes the first string read the name and the second
        /// the server.
        /// </summary>
        internal static RepositorySpec DeserializeRepSpec(PlasticBinaryReader reader)
        {
            return RepositorySpec.BuildFromNameAndResolvedServer(
                reader.ReadString(), reader.ReadString());
        }

        /// <summary>
        /// Changeset layout after the header: the GUID (always written, unlike for revisions),
        /// BranchId, RootRevId, ChangesetId, ParentId, then the completeness flag as a bool.
        /// </summary>
        internal void SerializeChangesetInfo(
            ChangesetInfo csetinfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                csetinfo, GetTimeStamp(csetinfo), writer, mSeidCache, mbSerializeRepId);

            if (csetinfo == null)
                return;

            SerializeGUID(csetinfo.GUID, writer);
            writer.WriteInt64(csetinfo.BranchId);
            writer.WriteInt64(csetinfo.RootRevId);
            writer.WriteInt64(csetinfo.ChangesetId);
            writer.WriteInt64(csetinfo.ParentId);
            writer.WriteBool(csetinfo.bIsComplete);
        }

        /// <summary>
        /// Declared to return object; gives null for the null marker and otherwise a new
        /// ChangesetInfo filled in the order SerializeChangesetInfo wrote it.
        /// </summary>
        internal object DeserializeChangesetInfo(PlasticBinaryReader reader)
        {
            ChangesetInfo csetinfo = new ChangesetInfo();

            DeserializeRepObjectInfo(csetinfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (csetinfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            csetinfo.GUID = DeserializeGUID(reader);
            csetinfo.BranchId = reader.ReadInt64();
            csetinfo.RootRevId = reader.ReadInt64();
            csetinfo.ChangesetId = reader.ReadInt64();
            csetinfo.ParentId = reader.ReadInt64();
            csetinfo.bIsComplete = reader.ReadBoolean();
            return csetinfo;
        }

        /// <summary>
        /// Fills an existing ChangesetInfo by reading into a new one and copying its fields across.
        /// On the null marker eight bytes are consumed and chInfo is left unchanged.
        /// </summary>
        internal void DeserializeChangesetInfo(ChangesetInfo chInfo, PlasticBinaryReader reader)
        {
            ChangesetInfo deserialized = (ChangesetInfo)DeserializeChangesetInfo(reader);
            if (deserialized == null)
                return;

            chInfo.BranchId = deserialized.BranchId;
            chInfo.ChangesetId = deserialized.ChangesetId;
            chInfo.ParentId = deserialized.ParentId;
            chInfo.Comment = deserialized.Comment;
            chInfo.Id = deserialized.Id;
            chInfo.ParentId = deserialized.ParentId;
            chInfo.Owner = deserialized.Owner;
            chInfo.RepId = deserialized.RepId;
            chInfo.UtcTimeStamp = deserialized.UtcTimeStamp;
            chInfo.GUID = deserialized.GUID;
            chInfo.bIsComplete = deserialized.bIsComplete;
            chInfo.RootRevId = deserialized.RootRevId;
        }

        /// <summary>
        /// Branch layout after the header: name, parent branch id and changeset, with no GUID.
        /// </summary>
        internal void SerializeBranchInfo(
            BranchInfo brInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                brInfo, GetTimeStamp(brInfo), writer, mSeidCache, mbSerializeRepId);

            if (brInfo == null)
                return;

            writer.WriteString(brInfo.Name);
            writer.WriteInt64(brInfo.ParentBranch);
            writer.WriteInt64(brInfo.Changeset);
        }

        /// <summary>
        /// Reads the branch fields in the order SerializeBranchInfo wrote them; the null marker
        /// gives null.
        /// </summary>
        internal object DeserializeBranchInfo(PlasticBinaryReader reader)
        {
            BranchInfo branchInfo = new BranchInfo();

            DeserializeRepObjectInfo(branchInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (branchInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            branchInfo.Name = reader.ReadString();
            branchInfo.ParentBranch = reader.ReadInt64();
            branchInfo.Changeset = reader.ReadInt64();
            return branchInfo;
        }

        /// <summary>
        /// A link record adds only its name after the header.
        /// </summary>
        internal void SerializeLinkInfo(LinkInfo lnkInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                lnkInfo, GetTimeStamp(lnkInfo), writer, mSeidCache, mbSerializeRepId);

            if (lnkInfo == null)
                return;

            writer.WriteString(lnkInfo.Name);
        }

        internal object DeserializeLinkInfo(PlasticBinaryReader reader)
        {
            LinkInfo lnkInfo = new LinkInfo();

            DeserializeRepObjectInfo(lnkInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (lnkInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            lnkInfo.Name = reader.ReadString();
            return lnkInfo;
        }

        /// <summary>
        /// Item layout after the header: the name, with null written as an empty string, then the
        /// type as an Int16. A null name therefore reads back as an empty string.
        /// </summary>
        internal void SerializeItemInfo(ItemInfo itemInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                itemInfo, GetTimeStamp(itemInfo), writer, mSeidCache, mbSerializeRepId);

            if (itemInfo == null)
                return;

            if (itemInfo.Name == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(itemInfo.Name);
            writer.WriteInt16((Int16)itemInfo.Type);
        }

        internal object DeserializeItemInfo(PlasticBinaryReader reader)
        {
            ItemInfo itemInfo = new ItemInfo();

            DeserializeRepObjectInfo(itemInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (itemInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            itemInfo.Name = reader.ReadString();
            // The Int16 is cast straight to EnumItemType, so a value the enum does not name is
            // kept as it is, with no check.
            itemInfo.Type = (EnumItemType)reader.ReadInt16();
            return itemInfo;
        }

        /// <summary>
        /// Marker layout after the header: the changeset comes before the name, the reverse of the
        /// order in the branch record.
        /// </summary>
        internal void SerializeMarkerInfo(MarkerInfo mkInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                mkInfo, GetTimeStamp(mkInfo), writer, mSeidCache, mbSerializeRepId);

            if (mkInfo == null)
                return;

            writer.WriteInt64(mkInfo.Changeset);
            writer.WriteString(mkInfo.Name);
        }

        internal object DeserializeMarkerInfo(PlasticBinaryReader reader)
        {
            MarkerInfo mkInfo = new MarkerInfo();

            DeserializeRepObjectInfo(mkInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (mkInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            mkInfo.Changeset = reader.ReadInt64();
            mkInfo.Name = reader.ReadString();
            return mkInfo;
        }

        /// <summary>
        /// Like the changeset variant, this reads into a new MarkerInfo and copies the result into
        /// the given one; on the null marker, markerInfo is left unchanged.
        /// </summary>
        internal void DeserializeMarkerInfoFields(
            MarkerInfo markerInfo, PlasticBinaryReader reader)
        {
            MarkerInfo deserialized = (MarkerInfo)DeserializeMarkerInfo(reader);
            if (deserialized == null)
                return;

            markerInfo.Changeset = deserialized.Changeset;
            markerInfo.Comment = deserialized.Comment;
            markerInfo.GUID = deserialized.GUID;
            markerInfo.Id = deserialized.Id;
            markerInfo.Name = deserialized.Name;
            markerInfo.Owner = deserialized.Owner;
            markerInfo.RepId = deserialized.RepId;
            markerInfo.UtcTimeStamp = deserialized.UtcTimeStamp;
        }

        /// <summary>
        /// A child entry is an Int64 slot, then either an xlink record or a name and directory
        /// flag, then DirectoryRevisionId and ItemFSProtection. For an xlink child the slot holds
        /// CHILD_XLINK_ID (-123) in place of a file revision id, and the reader uses that value to
        /// choose which branch to take.
        /// </summary>
        internal static void SerializeChildItem(
            ChildItem childInfo, PlasticBinaryWriter writer)
        {
            bool bChildXlink = ChildXlink.IsChildXlinkInfo(childInfo);
            long fileRevisionId = bChildXlink ? CHILD_XLINK_ID : childInfo.FileRevisionId;

            writer.WriteInt64(fileRevisionId);

            if (bChildXlink)
                SerializeXlink(ChildXlink.GetXlink(childInfo), writer);
            else
            {
                writer.WriteString(childInfo.Name);
                writer.WriteBool(childInfo.IsDirectory);
            }

            writer.WriteInt64(childInfo.DirectoryRevisionId);
            writer.WriteInt32(childInfo.ItemFSProtection);
        }

        /// <summary>
        /// A slot of -123 rebuilds a ChildXlink from the xlink record, with -1 passed for both of
        /// its extra constructor arguments. Any other value gives a plain ChildItem whose
        /// FileRevisionId is that value. The two trailing fields are read after either branch,
        /// because both layouts end with them.
        /// </summary>
        internal static object DeserializeChildItem(PlasticBinaryReader reader)
        {
            ChildItem childItem;
            long fileRevisionId = reader.ReadInt64();

            if (fileRevisionId == CHILD_XLINK_ID)
            {
                Xlink xlink = DeserializeXlink(reader);
                childItem = new ChildXlink(xlink, -1, -1);
            }
            else
            {
                childItem = new ChildItem();
                childItem.FileRevisionId = fileRevisionId;
                childItem.Name = reader.ReadString();
                childItem.IsDirectory = reader.ReadBoolean();
            }

            childItem.DirectoryRevisionId = reader.ReadInt64();
            childItem.ItemFSProtection = reader.ReadInt32();

            return childItem;
        }

        /// <summary>
        /// An attribute record adds only its name after the header.
        /// </summary>
        internal void SerializeAttributeInfo(
            AttributeInfo attInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                attInfo, GetTimeStamp(attInfo), writer, mSeidCache, mbSerializeRepId);

            if (attInfo == null)
                return;

            writer.WriteString(attInfo.Name);
        }

        internal object DeserializeAttributeInfo(PlasticBinaryReader reader)
        {
            AttributeInfo attInfo = new AttributeInfo();

            DeserializeRepObjectInfo(attInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (attInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            attInfo.Name = reader.ReadString();
            return attInfo;
        }

        /// <summary>
        /// Review comment layout after the header: ReviewId, RevisionId and LocationSpec.
        /// </summary>
        internal void SerializeReviewCommentInfo(
            ReviewCommentInfo commentInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                commentInfo, GetTimeStamp(commentInfo), writer, mSeidCache, mbSerializeRepId);

            if (commentInfo == null)
                return;

            writer.WriteInt64(commentInfo.ReviewId);
            writer.WriteInt64(commentInfo.RevisionId);
            writer.WriteString(commentInfo.LocationSpec);
        }

        internal object DeserializeReviewCommentInfo(PlasticBinaryReader reader)
        {
            ReviewCommentInfo commentInfo = new ReviewCommentInfo();

            DeserializeRepObjectInfo(commentInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (commentInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            commentInfo.ReviewId = reader.ReadInt64();
            commentInfo.RevisionId = reader.ReadInt64();
            commentInfo.LocationSpec = reader.ReadString();
            return commentInfo;
        }

        /// <summary>
        /// Code review comment layout after the header: GUID, ReviewId, RevisionId, LocationSpec,
        /// Type as one byte, ParentCommentId, ChangesetId, AppliedInChangesetId, then the modified
        /// ticks only when serializeUtcModifiedTimestamp is true. The reader must be given the same
        /// flag, or every later read is shifted by eight bytes.
        /// </summary>
        internal void SerializeCodeReviewCommentInfo(
            CodeReviewCommentInfo commentInfo, PlasticBinaryWriter writer,
            bool serializeUtcModifiedTimestamp)
        {
            SerializeRepObjectInfo(
                commentInfo, GetTimeStamp(commentInfo), writer, mSeidCache, mbSerializeRepId);

            if (commentInfo == null)
                return;

            SerializeGUID(commentInfo.GUID, writer);
            writer.WriteInt64(commentInfo.ReviewId);
            writer.WriteInt64(commentInfo.RevisionId);
            writer.WriteString(commentInfo.LocationSpec);
            // Casting to byte keeps only the low eight bits of the comment type value.
            writer.WriteByte((byte)commentInfo.Type);
            writer.WriteInt64(commentInfo.ParentCommentId);
            writer.WriteInt64(commentInfo.ChangesetId);
            writer.WriteInt64(commentInfo.AppliedInChangesetId);

            if (serializeUtcModifiedTimestamp)
                writer.WriteInt64(commentInfo.UtcModifiedTimeStamp.Ticks);
        }

        internal object DeserializeCodeReviewCommentInfo(
            PlasticBinaryReader reader, bool deserializeUtcModifiedTimestamp)
        {
            CodeReviewCommentInfo commentInfo = new CodeReviewCommentInfo();

            DeserializeRepObjectInfo(commentInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (commentInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            commentInfo.GUID = DeserializeGUID(reader);
            commentInfo.ReviewId = reader.ReadInt64();
            commentInfo.RevisionId = reader.ReadInt64();
            commentInfo.LocationSpec = reader.ReadString();
            commentInfo.Type = (CodeReviewCommentType)reader.ReadByte();
            commentInfo.ParentCommentId = reader.ReadInt64();
            commentInfo.ChangesetId = reader.ReadInt64();
            commentInfo.AppliedInChangesetId = reader.ReadInt64();
            // When the stream has no modified ticks, the modified time falls back to the creation
            // timestamp read from the header.
            commentInfo.UtcModifiedTimeStamp = deserializeUtcModifiedTimestamp
                ? new DateTime(reader.ReadInt64()) : commentInfo.UtcTimeStamp;
            return commentInfo;
        }

        /// <summary>
        /// Xlink layout: GUID, writable flag, root, name, changeset GUID, repository spec, the
        /// relative-repository and relative-server flags, then the expansion rules. A null xlink is
        /// written as Guid.Empty alone.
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
        /// Writes an Int16 count, then for each rule its branch GUID, target branch GUID and
        /// user-defined flag. A null list is written as -1 and an empty one as 0, so the reader can
        /// tell them apart.
        /// </summary>
        private static void SerializeExpansionRules(
            IList<ExpansionRule> expansionRules, PlasticBinaryWriter writer)
        {
            if (expansionRules == null)
            {
                writer.WriteInt16(-1);
                return;
            }

            writer.WriteInt16((short)expansionRules.Count);

            foreach(ExpansionRule rule in expansionRules)
            {
                SerializeGUID(rule.Branch, writer);
                SerializeGUID(rule.TargetBranch, writer);
                writer.WriteBool(rule.bIsUserDefined);
            }
        }

        /// <summary>
        /// Reads the leading GUID and treats Guid.Empty as null, stopping there just as the writer
        /// did.
        /// </summary>
        public static Xlink DeserializeXlink(PlasticBinaryReader reader)
        {
            Guid guid = DeserializeGUID(reader);

            if (guid == GUID_FOR_NULL_OBJECT)
                return null;

            Xlink xlink = new Xlink();
            xlink.GUID = guid;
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
        /// Any negative count gives null. Otherwise exactly that many rule triples are read; a
        /// count of 2, for example, reads two branch/target/flag groups.
        /// </summary>
        private static IList<ExpansionRule> DeserializeExpansionRules(PlasticBinaryReader reader)
        {
            short expansionRulesCount = reader.ReadInt16();

            if (expansionRulesCount < 0)
                return null;

            IList<ExpansionRule> rules = new List<ExpansionRule>(expansionRulesCount);

            for (int i = 0; i < expansionRulesCount; i++)
            {
                ExpansionRule rule = new ExpansionRule();

                rule.Branch = DeserializeGUID(reader);
                rule.TargetBranch = DeserializeGUID(reader);
                rule.bIsUserDefined = reader.ReadBoolean();
                rules.Add(rule);
            }

            return rules;
        }

        /// <summary>
        /// GUID encoding is left to SerializedGuid, so every GUID in these records uses one format.
        /// </summary>
        public static void SerializeGUID(
            Guid guid, PlasticBinaryWriter writer)
        {
            SerializedGuid.Serialize(guid, writer);
        }

        public static Guid DeserializeGUID(PlasticBinaryReader reader)
        {
            return SerializedGuid.Deserialize(reader);
        }

        /// <summary>
        /// Writes a status byte, then a body chosen by runtime type: DiffMoved, DiffXlinkChanged,
        /// or else DiffChanged, and any other subtype throws on the cast. A null difference writes
        /// nothing at all, so callers mark optional differences with a bool before them, as
        /// SerializeMergeConflictBase does for the destination.
        /// </summary>
        internal void SerializeDifference(
            Difference diff, bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            if (diff == null)
                return;

            // The status goes first because the reader uses it to choose the body layout.
            writer.WriteByte(GetStatusToSerialize(diff));

            if (diff is DiffMoved)
            {
                SerializeDiffMoved(
                    (DiffMoved)diff,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    writer);
                return;
            }

            if (diff is DiffXlinkChanged)
            {
                SerializeDiffXlinkChanged((DiffXlinkChanged)diff, writer);
                return;
            }

            SerializeDiffChanged(
                (DiffChanged)diff,
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                writer);
        }

        /// <summary>
        /// Changed layout: revision, protection, path, parent item id, base revision and base
        /// protection. Either revision may be null, in which case it takes up only the eight-byte
        /// null marker.
        /// </summary>
        private void SerializeDiffChanged(
            DiffChanged diff,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeRevisionInfo(diff.RevInfo, includeRevInfoGuids, hashInfoSerializationOptions, writer);
            writer.WriteInt32(diff.ItemFSProtection);
            writer.WriteString(diff.Path);
            writer.WriteInt64(diff.ParentItemId);
            SerializeRevisionInfo(diff.Base, includeRevInfoGuids, hashInfoSerializationOptions, writer);
            writer.WriteInt32(diff.BaseItemFSProtection);
        }

        /// <summary>
        /// Moved layout: the source and destination revisions first, then protection, the source
        /// path and parent, and the destination path and parent.
        /// </summary>
        private void SerializeDiffMoved(
            DiffMoved diff,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeRevisionInfo(diff.SrcRevInfo, includeRevInfoGuids, hashInfoSerializationOptions, writer);
            SerializeRevisionInfo(diff.DstRevInfo, includeRevInfoGuids, hashInfoSerializationOptions, writer);
            writer.WriteInt32(diff.ItemFSProtection);
            writer.WriteString(diff.SrcPath);
            writer.WriteInt64(diff.SrcParentItemId);
            writer.WriteString(diff.DstPath);
            writer.WriteInt64(diff.DstParentItemId);
        }

        /// <summary>
        /// Same shape as the changed layout with xlinks in place of revisions; a null xlink becomes
        /// an empty GUID.
        /// </summary>
        private void SerializeDiffXlinkChanged(
            DiffXlinkChanged diff, PlasticBinaryWriter writer)
        {
            SerializeXlink(diff.Xlink, writer);
            writer.WriteInt32(diff.ItemFSProtection);
            writer.WriteString(diff.Path);
            writer.WriteInt64(diff.ParentItemId);
            SerializeXlink(diff.BaseXlink, writer);
            writer.WriteInt32(diff.BaseItemFSProtection);
        }

        /// <summary>
        /// A difference that is not an xlink writes its DiffNodeStatus value unchanged. Xlink
        /// differences map Added, Deleted and Changed to 201, 202 and 203, which marks the body as
        /// xlink-shaped; any other status, Moved for example, throws NotImplementedException.
        /// </summary>
        private byte GetStatusToSerialize(Difference diff)
        {
            if (!(diff is DiffXlinkChanged))
                return (byte)diff.Status;

            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    return (byte)DiffSerializedNodeStatus.AddedXlink;
                case Difference.DiffNodeStatus.Deleted:
                    return (byte)DiffSerializedNodeStatus.DeletedXlink;
                case Difference.DiffNodeStatus.Changed:
                    return (byte)DiffSerializedNodeStatus.ChangedXlink;
                default:
                    throw new NotImplementedException(
                        string.Format("The status {0} is not supported for xlinks",
                            diff.Status.ToString()));
            }
        }

        /// <summary>
        /// Any failure while reading or mapping the status byte, an unknown code included, makes
        /// this return null. Moved is tested before the xlink flag, and since xlink codes map only
        /// to Added, Deleted or Changed, the two cases never overlap.
        /// </summary>
        internal object DeserializeDifference(
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            bool bXlinkStatus;
            Difference.DiffNodeStatus status;

            try
            {
                status = GetSerializedStatus(reader.ReadByte(), out bXlinkStatus);
            }
            catch
            {
                return null;
            }

            if (status == Difference.DiffNodeStatus.Moved)
                return DeserializeDiffMoved(includeRevInfoGuids, hashInfoSerializationOptions, reader);

            if (bXlinkStatus)
                return DeserializeDiffXlinkChanged(reader, status);

            return DeserializeDiffChanged(
                includeRevInfoGuids, hashInfoSerializationOptions, status, reader);
        }

        /// <summary>
        /// The body does not repeat the status, so it comes from the caller; the fields are read in
        /// the order SerializeDiffChanged wrote them.
        /// </summary>
        private object DeserializeDiffChanged(
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            Difference.DiffNodeStatus status, PlasticBinaryReader reader)
        {
            RevisionInfo revInfo = DeserializeRevisionInfo(
                includeRevInfoGuids, hashInfoSerializationOptions, reader);

            int itemFSProtection = reader.ReadInt32();
            string path = reader.ReadString();
            long parentItemId = reader.ReadInt64();
            RevisionInfo baseInfo = DeserializeRevisionInfo(
                includeRevInfoGuids, hashInfoSerializationOptions, reader);

            int baseItemFSProtection = reader.ReadInt32();

            return new DiffChanged(
                revInfo, itemFSProtection, path, parentItemId, status,
                baseInfo, baseItemFSProtection);
        }

        private object DeserializeDiffXlinkChanged(
            PlasticBinaryReader reader, Difference.DiffNodeStatus status)
        {
            Xlink xlink = DeserializeXlink(reader);

            int itemFSProtection = reader.ReadInt32();
            string path = reader.ReadString();
            long parentItemId = reader.ReadInt64();
            Xlink baseXlink = DeserializeXlink(reader);

            int baseItemFSProtection = reader.ReadInt32();

            return new DiffXlinkChanged(
                xlink, itemFSProtection, path, parentItemId, status,
                baseXlink, baseItemFSProtection);
        }

        /// <summary>
        /// Reads both revisions first, then protection and the two path and parent pairs, matching
        /// SerializeDiffMoved; no status is passed to the DiffMoved constructor.
        /// </summary>
        private object DeserializeDiffMoved(
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            RevisionInfo revInfo = DeserializeRevisionInfo(
                includeRevInfoGuids, hashInfoSerializationOptions, reader);
            RevisionInfo dstRevInfo = DeserializeRevisionInfo(
                includeRevInfoGuids, hashInfoSerializationOptions, reader);
            int itemFSProtection = reader.ReadInt32();
            string path = reader.ReadString();
            long parentItemId = reader.ReadInt64();
            string dstPath = reader.ReadString();
            long dstParentItemId = reader.ReadInt64();

            return new DiffMoved(
                revInfo, dstRevInfo, itemFSProtection,
                path, parentItemId, dstPath, dstParentItemId);
        }

        /// <summary>
        /// A byte that DiffNodeStatus defines is used as is, with bXlink false. Any other byte is
        /// read as a DiffSerializedNodeStatus: 203, for example, gives Changed with bXlink true. A
        /// byte that neither enum knows throws NotImplementedException, which DeserializeDifference
        /// turns into null.
        /// </summary>
        private Difference.DiffNodeStatus GetSerializedStatus(
            byte bstatus, out bool bXlink)
        {
            bool bValidStatus = Enum.IsDefined(typeof(Difference.DiffNodeStatus), bstatus);
            if (bValidStatus)
            {
                bXlink = false;
                return (Difference.DiffNodeStatus)bstatus;
            }

            DiffSerializedNodeStatus status = (DiffSerializedNodeStatus)bstatus;
            bXlink = true;
            switch(status)
            {
                case DiffSerializedNodeStatus.ChangedXlink:
                    return Difference.DiffNodeStatus.Changed;
                case DiffSerializedNodeStatus.AddedXlink:
                    return Difference.DiffNodeStatus.Added;
                case DiffSerializedNodeStatus.DeletedXlink:
                    return Difference.DiffNodeStatus.Deleted;
                default:
                    throw new NotImplementedException(
                        string.Format("The status {0} is not supported for xlinks",
                            status.ToString()));
            }
        }

        /// <summary>
        /// Fixes the options of the current format, with revision GUIDs included and hashes in
        /// binary; DeserializeMergeConflictLatestFormat uses the same pair.
        /// </summary>
        internal void SerializeMergeConflictLatestFormat(
            MergeConflict conflict, PlasticBinaryWriter writer)
        {
            SerializeMergeConflict(
                conflict, true, SerializeHashInfo.Options.UseBinary, writer);
        }

        /// <summary>
        /// Writes the type byte, then a body chosen by runtime type. IntermediateFileConflict is
        /// tested before FileConflict, and RenameResolutionConflict before the DirectoryConflict
        /// fallback, because each one is also written through its more general type; testing them
        /// in the other order would leave out their extra fields. Anything else must be a
        /// DirectoryConflict or the cast throws, and a null conflict writes nothing.
        /// </summary>
        internal void SerializeMergeConflict(
            MergeConflict conflict, bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            if (conflict == null)
                return;

            // GetTypeToSerialize throws CmException for an unlisted conflict type before any bytes
            // of the body are written.
            writer.WriteByte(MergeConflictBuilder.GetTypeToSerialize(conflict));

            if (conflict is IntermediateFileConflict)
            {
                SerializeIntermediateFileConflict(
                    (IntermediateFileConflict)conflict,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    writer);
                return;
            }

            if (conflict is FileConflict)
            {
                SerializeFileConflict(
                    (FileConflict)conflict,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    writer);
                return;
            }

            if (conflict is RenameResolutionConflict)
            {
                SerializeRenameResolutionConflict(
                    (RenameResolutionConflict)conflict,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    writer);
                return;
            }

            SerializeDirectoryConflict(
                (DirectoryConflict)conflict,
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                writer);
        }

        /// <summary>
        /// Writes the whole file conflict part first, then a bool and, when it is set, the result
        /// revision.
        /// </summary>
        private void SerializeIntermediateFileConflict(
            IntermediateFileConflict conflict, bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeFileConflict(conflict,
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                writer);

            bool bHasRevisionInfo = conflict.ResultRevision != null;

            writer.WriteBool(bHasRevisionInfo);

            if (!bHasRevisionInfo)
                return;

            SerializeRevisionInfo(conflict.ResultRevision,
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                writer);
        }

        /// <summary>
        /// After the shared base, a bool tells whether a composed conflict follows. If it does,
        /// that conflict is written in full through SerializeMergeConflict, type byte included, so
        /// the nesting can go on to any depth.
        /// </summary>
        private void SerializeFileConflict(
            FileConflict conflict, bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeMergeConflictBase(conflict,
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                writer);

            bool bHasComposed = conflict.Composed != null;

            writer.WriteBool(bHasComposed);

            if (!bHasComposed)
                return;

            SerializeMergeConflict(
                conflict.Composed,
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                writer);
        }

        /// <summary>
        /// Writes the directory conflict part first, then a bool and, when present, the rename
        /// difference to apply.
        /// </summary>
        private void SerializeRenameResolutionConflict(
            RenameResolutionConflict conflict, bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeDirectoryConflict(conflict,
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                writer);

            bool bHasDestinationRenameToApply = conflict.DestinationRenameToApply != null;

            writer.WriteBool(bHasDestinationRenameToApply);

            if (!bHasDestinationRenameToApply)
                return;

            SerializeDifference(conflict.DestinationRenameToApply,
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                writer);
        }

        /// <summary>
        /// Only whether OpToApply and OpToUndo are present is written, not what they hold, and the
        /// resolved state follows. The three bools come after the shared base.
        /// </summary>
        private void SerializeDirectoryConflict(
            DirectoryConflict conflict, bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            bool bHasOpToApply = conflict.OpToApply != null;
            bool bHasOpToUndo = conflict.OpToUndo != null;

            SerializeMergeConflictBase(conflict,
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                writer);

            writer.WriteBool(bHasOpToApply);
            writer.WriteBool(bHasOpToUndo);
            writer.WriteBool(conflict.IsResolved());
        }

        /// <summary>
        /// Writes the source difference with no presence flag, then a bool and the destination
        /// difference when there is one. DeserializeMergeConflict reads this part before it knows
        /// the concrete conflict type.
        /// </summary>
        private void SerializeMergeConflictBase(
            MergeConflict conflict, bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeDifference(
                conflict.SrcDiff,
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                writer);

            bool bHasDstDiff = conflict.DstDiff != null;

            writer.WriteBool(bHasDstDiff);

            if (!bHasDstDiff)
                return;

            SerializeDifference(conflict.DstDiff,
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                writer);
        }

        internal MergeConflict DeserializeMergeConflictLatestFormat(
            PlasticBinaryReader reader)
        {
            return DeserializeMergeConflict(
                true, SerializeHashInfo.Options.UseBinary, reader);
        }

        /// <summary>
        /// Reads the type byte and both differences first, because the builder needs them to create
        /// the conflict, and only then the type-specific tail. If the type byte is unknown, or a
        /// difference has the wrong subtype for it, the builder throws and this method returns
        /// null.
        /// </summary>
        internal MergeConflict DeserializeMergeConflict(
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            byte bTypeConflict = reader.ReadByte();

            Difference srcDiff = (Difference)DeserializeDifference(
                includeRevInfoGuids, hashInfoSerializationOptions, reader);
            Difference dstDiff = null;

            bool bHasDstDif = reader.ReadBoolean();
            if (bHasDstDif)
            {
                dstDiff = (Difference)DeserializeDifference(
                    includeRevInfoGuids, hashInfoSerializationOptions, reader);
            }

            MergeConflict conflict = null;
            try
            {
                conflict = MergeConflictBuilder.GetMergeConflictFromSerializedType(
                    bTypeConflict, srcDiff, dstDiff);
            }
            catch
            {
                return null;
            }

            // Tests subtypes before their base types, in the same order as the writer, so each
            // tail is read with its extra fields.
            if (conflict is IntermediateFileConflict)
            {
                DeserializeIntermediateFileConflict((IntermediateFileConflict)conflict,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    reader);
                return conflict;
            }

            if (conflict is FileConflict)
            {
                DeserializeFileConflict((FileConflict)conflict,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    reader);
                return conflict;
            }

            if (conflict is RenameResolutionConflict)
            {
                DeserializeRenameResolutionConflict((RenameResolutionConflict)conflict,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    reader);
                return conflict;
            }

            // The directory tail holds only flags, so no serialization options are passed to it.
            DeserializeDirectoryConflict((DirectoryConflict)conflict, reader);
            return conflict;
        }

        /// <summary>
        /// Reads the file conflict tail first, then a bool and, when it is set, the result
        /// revision, which is stored through SetResultRevision.
        /// </summary>
        private void DeserializeIntermediateFileConflict(
            IntermediateFileConflict conflict, bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            DeserializeFileConflict(conflict,
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                reader);

            bool bHasResultRevision = reader.ReadBoolean();

            if (!bHasResultRevision)
                return;

            conflict.SetResultRevision(DeserializeRevisionInfo(
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                reader));
        }

        /// <summary>
        /// The composed conflict is read recursively with the same options and must come back as a
        /// FileConflict; anything else raises CmException. A composed conflict that comes back null
        /// also fails the type test and throws.
        /// </summary>
        private void DeserializeFileConflict(
            FileConflict conflict, bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            bool bHasComposed = reader.ReadBoolean();
            if (!bHasComposed)
                return;

            MergeConflict deserializedComposed = DeserializeMergeConflict(
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                reader);

            if (!(deserializedComposed is FileConflict))
                throw new CmException(string.Format(
                    "The merge conflict composed type {0} is not supported.",
                    conflict.GetType()));

            conflict.SetComposedConflict((FileConflict)deserializedComposed);
        }

        /// <summary>
        /// Reads the directory flags, then a bool and, when it is set, the rename difference, which
        /// is cast to DiffMoved; a non-null difference of another kind makes the cast throw.
        /// </summary>
        private void DeserializeRenameResolutionConflict(
            RenameResolutionConflict conflict, bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            DeserializeDirectoryConflict(conflict, reader);
            bool bHasDestinationRenameToApply = reader.ReadBoolean();

            if (!bHasDestinationRenameToApply)
                return;

            conflict.DestinationRenameToApply =
                (DiffMoved)DeserializeDifference(
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    reader);
        }

        /// <summary>
        /// Since only presence was written, an operation to apply is restored as the conflict's
        /// SrcDiff and one to undo as its DstDiff; the third bool sets the resolved state.
        /// </summary>
        private void DeserializeDirectoryConflict(
            DirectoryConflict conflict, PlasticBinaryReader reader)
        {
            bool bHasOpToApply = reader.ReadBoolean();
            if (bHasOpToApply)
                conflict.OpToApply = conflict.SrcDiff;

            bool bHasOpToUndo = reader.ReadBoolean();
            if (bHasOpToUndo)
                conflict.OpToUndo = conflict.DstDiff;

            conflict.SetIsResolved(reader.ReadBoolean());
        }

        /// <summary>
        /// Maps conflict classes to the codes 201 to 212 and back. GetTypeToSerialize tests derived
        /// types before base types; for example an IntermediateFileConflict must get 201 before the
        /// FileConflict test could give it 202.
        /// </summary>
        private static class MergeConflictBuilder
        {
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
                    "The merge conflict type {0} " +
                    "is not supported for serialization", conflict.GetType()));
            }

            /// <summary>
            /// Creates the conflict for a code from its two differences, leaving the tail for the
            /// caller to fill. File, change-delete and loaded-twice conflicts cast both differences
            /// to DiffChanged, xlink conflicts cast them to DiffXlinkChanged, and divergent and
            /// cycle move conflicts cast them to DiffMoved; a mismatch throws InvalidCastException.
            /// A null difference passes any of these casts.
            /// </summary>
            internal static MergeConflict GetMergeConflictFromSerializedType(
                byte bType, Difference srcDiff, Difference dstDiff)
            {
                MergeConflictSerializedType conflictType = (MergeConflictSerializedType)bType;
                switch(conflictType)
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
                        return new DivergentMoveConflict((DiffMoved)srcDiff, (DiffMoved)dstDiff);
                    case MergeConflictSerializedType.CycleMoveConflict:
                        return new CycleMoveConflict((DiffMoved)srcDiff, (DiffMoved)dstDiff);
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
                            "The merge conflict type {0} " +
                            "is not supported for serialization", bType.ToString()));
                }
            }

            /// <summary>
            /// These byte values are what the stream stores, so changing one breaks the reading of
            /// data already written with it.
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
                MoveDeleteConflict = 212
            }
        }

        /// <summary>
        /// Status codes written for xlink differences in place of the plain DiffNodeStatus value,
        /// so the reader knows to read an xlink body.
        /// </summary>
        enum DiffSerializedNodeStatus : byte
        {
            AddedXlink = 201,
            DeletedXlink = 202,
            ChangedXlink = 203
        }

        /// <summary>
        /// An xlink record whose first GUID is this value is read as a null xlink.
        /// </summary>
        static readonly Guid GUID_FOR_NULL_OBJECT = Guid.Empty;

        /// <summary>
        /// When set, every header carries eight extra bytes of RepId.
        /// </summary>
        private readonly bool mbSerializeRepId;
        private readonly bool mbSerializeSeid;
        /// <summary>
        /// The dictionary reference the caller passed in, possibly null, which is handed to
        /// SerializeSeids on every owner write.
        /// </summary>
        private readonly Dictionary<SEID, short> mSeidCache;

        /// <summary>
        /// Stored in a child item's file revision slot to mark an xlink child.
        /// </summary>
        private const long CHILD_XLINK_ID = -123;
    }
}
