/*
 * Encodes item-handler payloads as fixed-order field sequences on a PlasticBinaryWriter and
 * decodes them from a PlasticBinaryReader: revision specs, child item lists, checkin sources and
 * results, object data blocks, history entries, merge results, lock requests and annotate graphs.
 * Each Serialize method has a Deserialize counterpart that reads the same fields in the same order
 * under the same flags; if one side changes alone, every later field in the stream is misread.
 * Counts come before repeated elements, booleans mark null or optional parts, and type bytes pick
 * the subclass to build. In the history, annotate and merge-warning payloads, owners collected by
 * a SerializedObjectManager are written as a table after the objects, and the reader fixes up
 * owners from that table only after the objects are read. ReadLength rejects negative counts for
 * most arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Merge; 
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    /// <summary>
    /// The nested Checkin, Data, History, Merge, Lock and Annotate groups all share ReadLength for
    /// their element counts, so its negative-count check covers every array that reads its length
    /// through it.
    /// </summary>
    public static class ItemHandlerMessagesSerialization
    {
        /// <summary>
        /// Wire order: cmPath, itemId, label name, branch name, changeset number, a presence flag
        /// for repSpec and, only when that flag is true, the repSpec itself.
        /// </summary>
        public static void SerializeRevSpec(Codice.CM.Common.RevSpec revSpec, Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            // Null and empty paths both go out as an empty string, so a null path cannot be told
            // apart from an empty one after a round trip.
            if (string.IsNullOrEmpty(revSpec.cmPath))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(revSpec.cmPath);

            writer.WriteLong(revSpec.itemId);

            if (string.IsNullOrEmpty(revSpec.lbName))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(revSpec.lbName);

            if (string.IsNullOrEmpty(revSpec.brName))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(revSpec.brName);

            writer.WriteLong(revSpec.changesetNumber);
            // This flag is true when the repSpec is present, the opposite polarity of the
            // exception flag in the checkin exception encoding.
            writer.WriteBool(revSpec.repSpec != null);

            if (revSpec.repSpec != null)
                SerializedObjectManager.SerializeRepSpec(revSpec.repSpec, writer);
        }

        /// <summary>
        /// Reads the fields in exactly the order SerializeRevSpec writes them; repSpec stays unset
        /// when the presence flag is false.
        /// </summary>
        public static Codice.CM.Common.RevSpec DeserializeRevSpec(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            var revSpec = new Codice.CM.Common.RevSpec();

            revSpec.cmPath = reader.ReadString();

            revSpec.itemId = reader.ReadInt64();

            revSpec.lbName = reader.ReadString();

            revSpec.brName = reader.ReadString();

            revSpec.changesetNumber = reader.ReadInt64();

            if (reader.ReadBoolean())
                revSpec.repSpec = SerializedObjectManager.DeserializeRepSpec(reader);

            return revSpec;
        }

        /// <summary>
        /// Writes the count and then each child through SerializeChildItem; childInfos must not be
        /// null because its Length is read first.
        /// </summary>
        public static void SerializeChildItemArray(ChildItem[] childInfos, PlasticBinaryWriter writer)
        {
            writer.WriteInt(childInfos.Length);

            for (int i = 0; i < childInfos.Length; i++)
            {
                SerializeChildItem(childInfos[i], writer);
            }
        }

        /// <summary>
        /// The count is checked by ReadLength, so a negative value throws InvalidDataException
        /// before any child is read; a zero count yields an empty array, not null.
        /// </summary>
        public static ChildItem[] DeserializeChildItemArray(PlasticBinaryReader reader)
        {
            int arrayLength = ReadLength(reader);

            // Children are appended to a list rather than allocated as an array of the read count,
            // so memory follows the elements actually decoded.
            var childItems = new List<ChildItem>();

            for (int i = 0; i < arrayLength; i++)
            {
                childItems.Add(DeserializeChildItem(reader));
            }

            return childItems.ToArray();
        }

        /// <summary>
        /// Zero is a valid length; only negative values are rejected, so a count of -1 throws
        /// InvalidDataException with the value in the message.
        /// </summary>
        static int ReadLength(PlasticBinaryReader reader)
        {
            int length = reader.ReadInt32();

            if (length < 0)
                throw new InvalidDataException(
                    "Invalid length read from stream: " + length);

            return length;
        }

        /// <summary>
        /// Unlike the child list inside a directory data block, each child here is followed by its
        /// FileItemId as a long, so the two child encodings are not interchangeable.
        /// </summary>
        static void SerializeChildItem(ChildItem item, PlasticBinaryWriter writer)
        {
            SerializedObjectManager.SerializeChildItem(item, writer);
            writer.WriteLong(item.FileItemId);
        }

        /// <summary>
        /// The object decoded by the shared manager is cast to ChildItem and then gets the trailing
        /// FileItemId, matching SerializeChildItem.
        /// </summary>
        static ChildItem DeserializeChildItem(PlasticBinaryReader reader)
        {
            ChildItem childItem = SerializedObjectManager.DeserializeChildItem(reader) as ChildItem;
            childItem.FileItemId = reader.ReadInt64();
            return childItem;
        }

        /// <summary>
        /// Checkin request and result encodings; every method writes or reads a fixed sequence with
        /// no version or type tag.
        /// </summary>
        public static class Checkin
        {
            /// <summary>
            /// Order: pending merge links, comment, UTC ticks as an unsigned long, parent
            /// changeset, new changeset id.
            /// </summary>
            public static void SerializeCheckinSource(Codice.CM.Common.CheckinSource ciSource, PlasticBinaryWriter writer)
            {
                ciSource.pendingMergeLinks.Serialize(writer);
                writer.WriteString(ciSource.comment);
                writer.WriteUlong(ciSource.utcTimeTicks);
                writer.WriteLong(ciSource.parentCset);
                writer.WriteLong(ciSource.newCsetId);
            }

            public static Codice.CM.Common.CheckinSource DeserializeCheckinSource(PlasticBinaryReader reader)
            {
                var ciSource = new Codice.CM.Common.CheckinSource();

                // The links wrapper is created empty and filled from the stream, then assigned; it
                // must be read first because the writer puts the links before the comment.
                var pendingMergeLinks = new SerializedPendingMergeLinks((PendingMergeLink[])null);
                pendingMergeLinks.Deserialize(reader);
                ciSource.pendingMergeLinks = pendingMergeLinks;

                ciSource.comment = reader.ReadString();
                ciSource.utcTimeTicks = reader.ReadUInt64();
                ciSource.parentCset = reader.ReadInt64();
                ciSource.newCsetId = reader.ReadInt64();
                return ciSource;
            }

            /// <summary>
            /// The tree goes first, then the after-trigger flag, the created changeset id and the
            /// created changesets string; the reader must be called with the same bIncludeRevGuids
            /// and hashOptions or the tree bytes are parsed differently.
            /// </summary>
            public static void SerializeCheckInResult(CheckInResult ciResult,
                bool bIncludeRevGuids, SerializeHashInfo.Options hashOptions, PlasticBinaryWriter writer)
            {
                // A null tree is sent as the no-tree marker, so the reader can always
                // deserialize a tree.
                var resultTree = new SerializedTreeNode(ciResult.Tree, bIncludeRevGuids, hashOptions);

                resultTree.Serialize(writer);

                writer.WriteBool(ciResult.HasAfterTrigger);
                writer.WriteLong(ciResult.CreatedChangesetId);
                writer.WriteString(ciResult.CreatedChangesets);
            }

            public static CheckInResult DeserializeCheckInResult(
                bool bIncludeRevGuids, SerializeHashInfo.Options hashOptions, PlasticBinaryReader reader)
            {
                var ciResult = new CheckInResult();

                // The tree wrapper starts with no data and takes its value from the stream; Data
                // may be null when the writer sent the no-tree marker.
                var resultTree = new SerializedTreeNode(null, bIncludeRevGuids, hashOptions);
                resultTree.Deserialize(reader);
                ciResult.Tree = resultTree.Data;

                ciResult.HasAfterTrigger = reader.ReadBoolean();
                ciResult.CreatedChangesetId = reader.ReadInt64();
                ciResult.CreatedChangesets = reader.ReadString();
                return ciResult;
            }

            /// <summary>
            /// Try-checkin order differs from a checkin source: merge links, loaded changeset id,
            /// comment, then the check-changed flag.
            /// </summary>
            public static void SerializeTryCheckinSource(Codice.CM.Common.TryCheckinSource ciSource, PlasticBinaryWriter writer)
            {
                ciSource.pendingMergeLinks.Serialize(writer);

                writer.WriteLong(ciSource.loadedChangesetId);
                writer.WriteString(ciSource.comment);
                writer.WriteBool(ciSource.bCheckChanged);
            }

            public static Codice.CM.Common.TryCheckinSource DeserializeTryCheckinSource(PlasticBinaryReader reader)
            {
                var ciSource = new Codice.CM.Common.TryCheckinSource();

                var pendingMergeLinks = new SerializedPendingMergeLinks((PendingMergeLink[])null);
                pendingMergeLinks.Deserialize(reader);
                ciSource.pendingMergeLinks = pendingMergeLinks;

                ciSource.loadedChangesetId = reader.ReadInt64();
                ciSource.comment = reader.ReadString();
                ciSource.bCheckChanged = reader.ReadBoolean();
                return ciSource;
            }

            /// <summary>
            /// The item id is tagged by kind: true means a numeric tree node id written as a long,
            /// false means a GUID.
            /// </summary>
            public static void SerializeCheckInException(CheckinException ciExcept, PlasticBinaryWriter writer)
            {
                // Any non-Guid id goes through Convert.ToInt64, so an int id of 42 is written as
                // the long 42 and comes back boxed as a long.
                bool bIsTreeNodeId = !(ciExcept.ItemId is System.Guid);
                writer.WriteBool(bIsTreeNodeId);

                if (bIsTreeNodeId)
                    writer.WriteLong(Convert.ToInt64(ciExcept.ItemId));
                else
                    SerializedObjectManager.SerializeGUID((System.Guid)ciExcept.ItemId, writer);

                // This flag is true when the exception is null, and then nothing else is written
                // for this entry.
                writer.WriteBool(ciExcept.Exception == null);

                if (ciExcept.Exception == null)
                    return;

                PlasticExceptionSerialization.SerializeCmException(ciExcept.Exception, writer);
            }

            /// <summary>
            /// Rebuilds the id from its kind flag and returns a CheckinException with a null
            /// exception when the writer sent the null flag, reading no further bytes.
            /// </summary>
            public static CheckinException DeserializeCheckInException(PlasticBinaryReader reader)
            {
                object id;

                bool bIsTreeNodeId = reader.ReadBoolean();

                if (bIsTreeNodeId)
                    id = reader.ReadInt64();
                else
                    id = SerializedObjectManager.DeserializeGUID(reader);

                bool isExceptionNull = reader.ReadBoolean();

                if (isExceptionNull)
                    return new CheckinException(id, null);

                var exception = PlasticExceptionSerialization.DeserializeCmException(reader);

                return new CheckinException(id, exception);
            }
        }

        /// <summary>
        /// Object and directory revision data blocks; each block is preceded by a null flag and a
        /// type byte.
        /// </summary>
        public static class Data
        {
            /// <summary>
            /// Type tags written before each non-null block; the reader treats 0 as an object block
            /// and any other value as a directory block.
            /// </summary>
            static readonly byte IS_OBJECT_DATA_INFO = 0;
            static readonly byte IS_DIR_REV_DATA_INFO = 1;
            /// <summary>
            /// Byte payloads longer than this are read in blocks of at most this size, 81920 bytes.
            /// </summary>
            const int READ_BLOCK_SIZE = 81920;

            /// <summary>
            /// Single and array forms both use a manager built with (null, false, false); the
            /// reader builds an identical one so its decision on the optional owner field is made
            /// under the same settings.
            /// </summary>
            public static void SerializeSingleBaseObjectDataInfo(BaseObjectDataInfo dataInfo, PlasticBinaryWriter writer)
            {
                var objectManager = new SerializedObjectManager(null, false, false);

                SerializeBaseObjectDataInfo(objectManager, dataInfo, writer);
            }

            public static BaseObjectDataInfo DeserializeSingleBaseObjectDataInfo(PlasticBinaryReader reader)
            {
                var objectManager = new SerializedObjectManager(null, false, false);

                BaseObjectDataInfo dataInfo = DeserializeBaseObjectDataInfo(objectManager, reader);

                return dataInfo;
            }

            /// <summary>
            /// Writes the count, then each element with its own null flag, so null entries survive
            /// the round trip as nulls.
            /// </summary>
            public static void SerializeBaseObjectDataInfoArray(BaseObjectDataInfo[] dataInfos, PlasticBinaryWriter writer)
            {
                var objectManager = new SerializedObjectManager(null, false, false);

                writer.WriteInt(dataInfos.Length);

                for (int i = 0; i < dataInfos.Length; i++)
                {
                    SerializeBaseObjectDataInfo(objectManager, dataInfos[i], writer);
                }
            }

            /// <summary>
            /// One manager is shared by all elements; the count goes through ReadLength, and each
            /// element is decoded by the null-flag and type-byte dispatch.
            /// </summary>
            public static BaseObjectDataInfo[] DeserializeBaseObjectDataInfoArray(PlasticBinaryReader reader)
            {
                var objectManager = new SerializedObjectManager(null, false, false);

                int arrayLength = ReadLength(reader);

                var outDataInfos = new List<BaseObjectDataInfo>();

                for (int i = 0; i < arrayLength; i++)
                {
                    outDataInfos.Add(DeserializeBaseObjectDataInfo(objectManager, reader));
                }

                return outDataInfos.ToArray();
            }

            /// <summary>
            /// Directory layout: child count, children without FileItemId, id, optional owner
            /// index, last-segment flag, compression type as a short, data type as a byte.
            /// </summary>
            static void SerializeDirectoryRevisionDataInfo(SerializedObjectManager manager, DirectoryRevisionDataInfo dirInfo, PlasticBinaryWriter writer)
            {
                writer.WriteInt(dirInfo.Length);

                for (int i = 0; i < dirInfo.Length; i++)
                {
                    SerializedObjectManager.SerializeChildItem(dirInfo[i], writer);
                }

                writer.WriteLong(dirInfo.Id);

                // The owner index is written only when GetSeidIndex returns something other than
                // -1; the reader instead asks HasToSerializeSeid whether to read it.
                var seidIndex = manager.GetSeidIndex(dirInfo.Owner);
                if (seidIndex != -1)
                    writer.WriteShort(seidIndex);

                writer.WriteBool(dirInfo.bLastSegment);
                writer.WriteShort((short)dirInfo.CompressionType);
                writer.WriteByte((byte)dirInfo.DataType);
            }

            /// <summary>
            /// Mirrors SerializeDirectoryRevisionDataInfo; the children are decoded first so they
            /// can be passed to the DirectoryRevisionDataInfo constructor.
            /// </summary>
            static DirectoryRevisionDataInfo DeserializeDirectoryRevisionDataInfo(SerializedObjectManager manager, PlasticBinaryReader reader)
            {
                int arrayLength = ReadLength(reader);

                var childItems = new List<ChildItem>();

                for (int i = 0; i < arrayLength; i++)
                {
                    childItems.Add(SerializedObjectManager.DeserializeChildItem(reader) as ChildItem);
                }

                var dirInfo = new DirectoryRevisionDataInfo(childItems.ToArray());

                dirInfo.Id = reader.ReadInt64();

                if (manager.HasToSerializeSeid())
                {
                    // The owner is built from the short's decimal text, so index 3 becomes an SEID
                    // made from the string "3".
                    dirInfo.Owner = new Codice.CM.Common.SEID(reader.ReadInt16().ToString(), false);
                }

                dirInfo.bLastSegment = reader.ReadBoolean();
                dirInfo.CompressionType = (EnumCompressionType) reader.ReadInt16();
                dirInfo.DataType = (EnumDataType) reader.ReadByte();

                return dirInfo;
            }

            /// <summary>
            /// Object layout: id, optional owner index, binary flag, last-segment flag, compression
            /// type, data type, byte count and the bytes themselves.
            /// </summary>
            static void SerializeObjectDataInfo(SerializedObjectManager manager, ObjectDataInfo objInfo, PlasticBinaryWriter writer)
            {
                writer.WriteLong(objInfo.Id);

                var seidIndex = manager.GetSeidIndex(objInfo.Owner);
                if (seidIndex != -1)
                {
                    writer.WriteShort(seidIndex);
                }

                writer.WriteBool(objInfo.bBinary);

                writer.WriteBool(objInfo.bLastSegment);
                writer.WriteShort((short)objInfo.CompressionType);
                writer.WriteByte((byte)objInfo.DataType);
                // The length prefix is mData.Length, so the whole buffer is sent; the reader uses
                // it to know how many bytes follow.
                writer.WriteInt(objInfo.mData.Length);
                writer.WriteBytes(objInfo.mData);
            }

            /// <summary>
            /// Reads fields in the writer's order and fills Data through ReadByteArray with the
            /// length read from the stream.
            /// </summary>
            static ObjectDataInfo DeserializeObjectDataInfo(SerializedObjectManager manager, PlasticBinaryReader reader)
            {
                var objInfo = new ObjectDataInfo();

                objInfo.Id = reader.ReadInt64();
                
                if (manager.HasToSerializeSeid()) 
                {
                    objInfo.Owner = new Codice.CM.Common.SEID(reader.ReadInt16().ToString(), false);
                }
                objInfo.bBinary = reader.ReadBoolean();
                objInfo.bLastSegment = reader.ReadBoolean();
                objInfo.CompressionType = (EnumCompressionType)reader.ReadInt16();
                objInfo.DataType = (EnumDataType)reader.ReadByte();
                
                int arrayLength = reader.ReadInt32();

                objInfo.Data = ReadByteArray(reader, arrayLength);
                
                return objInfo;
            }

            /// <summary>
            /// Small payloads come from one ReadBytes call; larger ones are gathered block by block
            /// into a MemoryStream that grows only with bytes actually read.
            /// </summary>
            static byte[] ReadByteArray(PlasticBinaryReader reader, int length)
            {
                if (length <= READ_BLOCK_SIZE)
                    return reader.ReadBytes(length);

                using (var buffer = new MemoryStream())
                {
                    int remaining = length;
                    // For a length of 200000 the blocks are 81920, 81920 and 36160 bytes, and
                    // remaining reaches 0.
                    while (remaining > 0)
                    {
                        byte[] block = reader.ReadBytes(Math.Min(remaining, READ_BLOCK_SIZE));
                        // An empty block ends the loop early, so the returned array can be shorter
                        // than the requested length when the stream runs out.
                        if (block.Length == 0)
                            break;

                        buffer.Write(block, 0, block.Length);
                        remaining -= block.Length;
                    }

                    return buffer.ToArray();
                }
            }

            /// <summary>
            /// A leading true flag means null and ends the block; otherwise a type byte picks the
            /// layout that follows.
            /// </summary>
            static void SerializeBaseObjectDataInfo(SerializedObjectManager manager, BaseObjectDataInfo dataInfo, PlasticBinaryWriter writer)
            {
                writer.WriteBool(dataInfo == null);

                if (dataInfo == null)
                    return;

                // Anything that is not an ObjectDataInfo is cast to DirectoryRevisionDataInfo, so
                // only these two subtypes can be written.
                if (dataInfo is ObjectDataInfo)
                {
                    writer.WriteByte(IS_OBJECT_DATA_INFO);
                    SerializeObjectDataInfo(manager, (ObjectDataInfo)dataInfo, writer);
                }
                else
                {
                    writer.WriteByte(IS_DIR_REV_DATA_INFO);
                    SerializeDirectoryRevisionDataInfo(manager, (DirectoryRevisionDataInfo)dataInfo, writer);
                }
            }

            /// <summary>
            /// Returns null for the null flag; tag 0 reads an object block and every other tag byte
            /// reads a directory block.
            /// </summary>
            static BaseObjectDataInfo DeserializeBaseObjectDataInfo(SerializedObjectManager manager, PlasticBinaryReader reader)
            {
                var isNull = reader.ReadBoolean();
                if (isNull)
                    return null;

                var objType = reader.ReadByte();
                if (objType == IS_OBJECT_DATA_INFO)
                {
                    return DeserializeObjectDataInfo(manager, reader);
                }

                return DeserializeDirectoryRevisionDataInfo(manager, reader);

            }
        }

        /// <summary>
        /// History entries are written with a per-call owner table so that owners can be resolved
        /// after all entries are read.
        /// </summary>
        public static class History
        {
            /// <summary>
            /// A null or empty array is sent as a zero count with no owner table; otherwise the
            /// count, each entry and then the owner table follow.
            /// </summary>
            public static void SerializeHistoryBaseArray(HistoryBase[] hsArray,
                bool bIncludeGuids, bool bIncludeDataStatus, SerializeHashInfo.Options hashOptions,
                PlasticBinaryWriter writer)
            {
                if (hsArray == null || hsArray.Length == 0)
                {
                    writer.WriteInt(0);
                    return;
                }

                // The dictionary is handed to the manager while entries are written and is
                // serialized after the loop as the owner table the reader resolves against.
                var onDeserializeOwners = new Dictionary<SEID, short>();
                var objectManager = new SerializedObjectManager(onDeserializeOwners, true, true);

                writer.WriteInt(hsArray.Length);

                for (int i = 0; i < hsArray.Length; i++)
                {
                    SerializeHistoryBase(objectManager, hsArray[i], bIncludeGuids, bIncludeDataStatus, hashOptions, writer);
                }

                var serializationHelper = new SerializationHelper();
                serializationHelper.SerializeSEIDHashtable
                    (onDeserializeOwners, writer);
            }

            /// <summary>
            /// A zero count returns null, so empty and null arrays both come back as null; the
            /// owner table is read only when entries exist, matching the writer.
            /// </summary>
            public static HistoryBase[] DeserializeHistoryBaseArray(
                bool bIncludeGuids, bool bIncludeDataStatus, SerializeHashInfo.Options hashOptions,
                PlasticBinaryReader reader)
            {
                int arrayLength = ReadLength(reader);

                if (arrayLength == 0)
                    return null;

                var objectManager = new SerializedObjectManager(null, true, true);

                var historyList = new List<HistoryBase>();

                for (int i = 0; i < arrayLength; i++)
                {
                    historyList.Add(DeserializeHistoryBase(objectManager, bIncludeGuids, bIncludeDataStatus, hashOptions, reader));
                }

                var outHistoryArray = historyList.ToArray();

                var serializationHelper = new SerializationHelper();
                // The owner table follows all entries, so owners can only be resolved after the
                // loop has consumed every entry.
                SEID[] seids = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);
                for (int i = 0; i < outHistoryArray.Length; i++)
                {
                    // Null entries, written as only their header, carry no owner and are skipped.
                    if (outHistoryArray[i] == null)
                        continue;

                    outHistoryArray[i].Owner = serializationHelper.ResolveSEIDField(outHistoryArray[i].Owner, seids);
                }

                return outHistoryArray;
            }

            /// <summary>
            /// Values are the type byte written after each entry's name; changing a number breaks
            /// decoding of streams written with the old value.
            /// </summary>
            enum EnumHistoryTypes
            {
                HistoryBase = 0,
                HistoryBranch = 1,
                HistoryRevision = 2,
                HistoryMarker = 3,
                HistoryAttribute = 4,
                HistoryLink = 5,
            }

            /// <summary>
            /// Writes the shared header, then for non-null entries the name, a type byte and the
            /// subtype's fields; the order of the is-checks matters only if a type derives from
            /// another listed type.
            /// </summary>
            static void SerializeHistoryBase(SerializedObjectManager manager, HistoryBase hsBase,
                bool bIncludeGuids, bool bIncludeDataStatus, SerializeHashInfo.Options hashOptions,
                PlasticBinaryWriter writer)
            {
                // The header is written even for a null entry, and nothing else follows it in that
                // case.
                manager.SerializeRepObjectInfo(hsBase, writer);

                if (hsBase == null)
                    return;

                // Null and empty names both go out as an empty string.
                if (string.IsNullOrEmpty(hsBase.Name))
                    writer.WriteString(string.Empty);
                else
                    writer.WriteString(hsBase.Name);

                if (hsBase is HistoryBranch)
                {
                    writer.WriteByte((byte)EnumHistoryTypes.HistoryBranch);
                    SerializeHistoryBranch((HistoryBranch)hsBase, writer);
                    return;
                }

                if (hsBase is HistoryRevision)
                {
                    writer.WriteByte((byte)EnumHistoryTypes.HistoryRevision);
                    SerializeHistoryRevision((HistoryRevision)hsBase, bIncludeGuids, bIncludeDataStatus, hashOptions, writer);
                    return;
                }

                if (hsBase is HistoryMarker)
                {
                    writer.WriteByte((byte)EnumHistoryTypes.HistoryMarker);
                    SerializeHistoryMarker((HistoryMarker)hsBase, writer);
                    return;
                }

                if (hsBase is HistoryAttribute)
                {
                    writer.WriteByte((byte)EnumHistoryTypes.HistoryAttribute);
                    SerializeHistoryAttribute((HistoryAttribute)hsBase, writer);
                    return;
                }

                if (hsBase is HistoryLink)
                {
                    writer.WriteByte((byte)EnumHistoryTypes.HistoryLink);
                    SerializeHistoryLink((HistoryLink)hsBase, writer);
                    return;
                }

                // Entries of a type not listed above are sent with the base tag and no extra
                // fields.
                writer.WriteByte((byte)EnumHistoryTypes.HistoryBase);
            }

            /// <summary>
            /// Reads the header into a plain HistoryBase first, builds the subtype named by the
            /// type byte, then copies the header fields onto it.
            /// </summary>
            static HistoryBase DeserializeHistoryBase(SerializedObjectManager manager,
                bool bIncludeGuids, bool bIncludeDataStatus, SerializeHashInfo.Options hashOptions,
                PlasticBinaryReader reader)
            {
                HistoryBase hsBase = new HistoryBase();
                manager.DeserializeRepObjectInfo(hsBase, reader);

                // A header whose Id is -5 ends the entry here and null is returned without reading
                // a name or type byte.
                if (hsBase.Id == -5)
                    return null;

                string hsName = reader.ReadString();

                HistoryBase outHistory;
                // An unknown type byte falls to the default case and produces a plain HistoryBase
                // with no subtype fields read.
                EnumHistoryTypes historyType = (EnumHistoryTypes)reader.ReadByte();

                switch (historyType)
                {
                    case EnumHistoryTypes.HistoryBranch:
                        outHistory = new HistoryBranch();
                        DeserializeHistoryBranch((HistoryBranch)outHistory, reader);
                        break;

                    case EnumHistoryTypes.HistoryRevision:
                        outHistory = new HistoryRevision();
                        DeserializeHistoryRevision((HistoryRevision)outHistory, bIncludeGuids, bIncludeDataStatus, hashOptions, reader);
                        break;

                    case EnumHistoryTypes.HistoryMarker:
                        outHistory = new HistoryMarker();
                        DeserializeHistoryMarker((HistoryMarker)outHistory, reader);
                        break;

                    case EnumHistoryTypes.HistoryAttribute:
                        outHistory = new HistoryAttribute();
                        DeserializeHistoryAttribute((HistoryAttribute)outHistory, reader);
                        break;

                    case EnumHistoryTypes.HistoryLink:
                        outHistory = new HistoryLink();
                        DeserializeHistoryLink((HistoryLink)outHistory, reader);
                        break;

                    case EnumHistoryTypes.HistoryBase:
                    default:
                        outHistory = new HistoryBase();
                        break;
                }

                // The header was read before the subtype was known, so its fields are copied onto
                // the object built from the type byte.
                CopyCompleteRepObject(hsBase, outHistory);
                outHistory.Name = hsName;

                return outHistory;
            }

            static void SerializeHistoryBranch(HistoryBranch hsBranch, PlasticBinaryWriter writer)
            {
                writer.WriteLong(hsBranch.ParentBranchId);
            }

            static void DeserializeHistoryBranch(HistoryBranch hsBranch, PlasticBinaryReader reader)
            {
                hsBranch.ParentBranchId = reader.ReadInt64();
            }

            /// <summary>
            /// Revision layout: parent revision, branch, changeset and size as longs, item type as
            /// a short, the hash, then the optional GUID and data status.
            /// </summary>
            static void SerializeHistoryRevision(HistoryRevision hsRevision,
                bool bIncludeGuids, bool bIncludeDataStatus, SerializeHashInfo.Options hashOptions,
                PlasticBinaryWriter writer)
            {
                writer.WriteLong(hsRevision.ParentRevisionId);
                writer.WriteLong(hsRevision.BranchId);
                writer.WriteLong(hsRevision.ChangeSet);
                writer.WriteLong(hsRevision.Size);

                writer.WriteShort((short) hsRevision.IType);
                SerializeHashInfo.Serialize(hsRevision.Hash, hashOptions, writer);

                // The optional fields are present only under the caller's flags, so both ends must
                // pass the same bIncludeGuids and bIncludeDataStatus values.
                if (bIncludeGuids)
                    SerializedObjectManager.SerializeGUID(hsRevision.GUID, writer);

                if (bIncludeDataStatus)
                    writer.WriteByte((byte)hsRevision.DataStatus);
            }

            static void DeserializeHistoryRevision(HistoryRevision hsRevision,
                bool bIncludeGuids, bool bIncludeDataStatus, SerializeHashInfo.Options hashOptions,
                Codice.CM.Common.Serialization.PlasticBinaryReader reader)
            {
                hsRevision.ParentRevisionId = reader.ReadInt64();
                hsRevision.BranchId = reader.ReadInt64();
                hsRevision.ChangeSet = reader.ReadInt64();
                hsRevision.Size = reader.ReadInt64();

                hsRevision.IType = reader.ReadInt16();
                hsRevision.Hash = SerializeHashInfo.Deserialize(hashOptions, reader);

                if (bIncludeGuids)
                    hsRevision.GUID = SerializedObjectManager.DeserializeGUID(reader);

                if (bIncludeDataStatus)
                    hsRevision.DataStatus = (HistoryRevision.DataAvailability)reader.ReadByte();
            }

            static void SerializeHistoryMarker(HistoryMarker hsMarker, PlasticBinaryWriter writer)
            {
                writer.WriteLong(hsMarker.RevisionId);
            }

            static void DeserializeHistoryMarker(HistoryMarker hsMarker, PlasticBinaryReader reader)
            {
                hsMarker.RevisionId = reader.ReadInt64();
            }

            /// <summary>
            /// A null attribute value is written as an empty string and comes back as that string.
            /// </summary>
            static void SerializeHistoryAttribute(HistoryAttribute hsAttribute, PlasticBinaryWriter writer)
            {
                writer.WriteLong(hsAttribute.SrcObjectId);

                if (hsAttribute.Value == null)
                    writer.WriteString(string.Empty);
                else
                    writer.WriteString(hsAttribute.Value);
            }

            static void DeserializeHistoryAttribute(HistoryAttribute hsAttribute, PlasticBinaryReader reader)
            {
                hsAttribute.SrcObjectId = reader.ReadInt64();
                hsAttribute.Value = reader.ReadString();
            }

            static void SerializeHistoryLink(HistoryLink hsLink, PlasticBinaryWriter writer)
            {
                writer.WriteLong(hsLink.SrcObjectId);
                writer.WriteLong(hsLink.DstObjectId);
            }

            static void DeserializeHistoryLink(HistoryLink hsLink, PlasticBinaryReader reader)
            {
                hsLink.SrcObjectId = reader.ReadInt64();
                hsLink.DstObjectId = reader.ReadInt64();
            }

            /// <summary>
            /// Copies comment, GUID, timestamp, repository id, id and owner; a null source leaves
            /// the destination unchanged.
            /// </summary>
            static void CopyCompleteRepObject(RepObjectInfo src, RepObjectInfo dst)
            {
                if (src == null)
                    return;

                dst.Comment = src.Comment;
                dst.GUID = src.GUID;
                dst.UtcTimeStamp = src.UtcTimeStamp;

                dst.RepId = src.RepId;
                dst.Id = src.Id;
                dst.Owner = src.Owner;
            }
        }

        /// <summary>
        /// Merge results in two encodings: a compact one in this class and the shared
        /// SerializeMergeResult one when any feature flag is set.
        /// </summary>
        public static class Merge
        {
            /// <summary>
            /// The compact encoding is chosen only when all three flags are false; bMergeLink takes
            /// part in that choice but is not passed on to the shared serializer.
            /// </summary>
            public static void SerializeMergeToResult(MergeToResult mergeToResult,
                bool bMergeLink, bool bRevisionObjects, bool bMergeFromTo,
                SerializeHashInfo.Options hashOptions, PlasticBinaryWriter writer)
            {
                if (!bMergeLink && !bRevisionObjects && !bMergeFromTo)
                    SerializeMergeResult(mergeToResult.MergeResult, writer);
                else
                    Codice.CM.Common.Serialization.SerializeMergeResult.Serialize(
                        mergeToResult.MergeResult, bMergeFromTo, bRevisionObjects, hashOptions, writer);
                // The created changeset id is written after either encoding, so the reader must
                // choose the same encoding from the same flags first.
                writer.WriteLong(mergeToResult.CreatedChangesetId);
            }

            public static MergeToResult DeserializeMergeToResult(
                bool bMergeLink, bool bRevisionObjects, bool bMergeFromTo,
                SerializeHashInfo.Options hashOptions, PlasticBinaryReader reader)
            {
                var mergeToResult = new MergeToResult();

                if (!bMergeLink && !bRevisionObjects && !bMergeFromTo)
                    mergeToResult.MergeResult = DeserializeMergeResult(reader);
                else
                    mergeToResult.MergeResult = Codice.CM.Common.Serialization.SerializeMergeResult.Deserialize(
                        bMergeFromTo, bRevisionObjects, hashOptions, reader);
                mergeToResult.CreatedChangesetId = reader.ReadInt64();

                return mergeToResult;
            }

            /// <summary>
            /// Writes the ancestor count (0 when the array is null), each ancestor changeset id,
            /// the status byte and then the conflict tree.
            /// </summary>
            public static void SerializeMergeResult(MergeResult mergeResult, PlasticBinaryWriter writer)
            {
                int arraylength = 0;

                if (mergeResult.AncestorCsetIds != null)
                    arraylength = mergeResult.AncestorCsetIds.Length;

                writer.WriteInt(arraylength);

                for (int i = 0; i < arraylength; i++)
                {
                    writer.WriteLong(mergeResult.AncestorCsetIds[i]);
                }

                writer.WriteByte((byte)mergeResult.ResultStatus);
                SerializeMergeTreeResult(mergeResult.ResultConflicts, writer);
            }

            public static MergeResult DeserializeMergeResult(PlasticBinaryReader reader)
            {
                var mergeResult = new MergeResult();

                int arraylength = ReadLength(reader);
                var ancestorCsetIds = new List<long>();

                for (int i = 0; i < arraylength; i++)
                {
                    ancestorCsetIds.Add(reader.ReadInt64());
                }

                // A null ancestor array on the writer side comes back as an empty array here.
                mergeResult.AncestorCsetIds = ancestorCsetIds.ToArray();

                mergeResult.ResultStatus = (MergeResultStatus)reader.ReadByte();
                mergeResult.ResultConflicts = DeserializeMergeTreeResult(reader);

                return mergeResult;
            }

            /// <summary>
            /// A false flag means no tree; a true flag is followed by the conflict collections in a
            /// fixed order and then the two counted warning lists.
            /// </summary>
            static void SerializeMergeTreeResult(MergeTreeResult mergeTree, PlasticBinaryWriter writer)
            {
                if (mergeTree == null)
                {
                    writer.WriteBool(false);
                    return;
                }

                writer.WriteBool(true);

                // These 30 collections are written in the exact order DeserializeMergeTreeResult
                // reads them; inserting or moving one shifts every later collection.
                mergeTree.FileConflicts.Serialize(writer);
                mergeTree.ReadonlyXlinkConflicts.Serialize(writer);
                mergeTree.WritableXlinkConflicts.Serialize(writer);
                mergeTree.FilesModifiedOnSource.Serialize(writer);
                mergeTree.DivergentMoveConflicts.Serialize(writer);

                mergeTree.CyleMoveConflicts.Serialize(writer);
                mergeTree.LoadedTwiceConflicts.Serialize(writer);
                mergeTree.EvilTwins.Serialize(writer);
                mergeTree.AddMoveConflicts.Serialize(writer);
                mergeTree.MoveAddConflicts.Serialize(writer);
                mergeTree.ChangeDeleteConflicts.Serialize(writer);
                mergeTree.MoveDeleteConflicts.Serialize(writer);
                mergeTree.DeleteChangeConflicts.Serialize(writer);
                mergeTree.DeleteMoveConflicts.Serialize(writer);
                mergeTree.MovedEvilTwins.Serialize(writer);

                mergeTree.MoveSourceDeleteConflicts.Serialize(writer);
                mergeTree.DeleteMoveSourceConflicts.Serialize(writer);
                mergeTree.DiscardedMovesWarnings.Serialize(writer);
                mergeTree.DiscardedDeletesWarnings.Serialize(writer);
                mergeTree.DiscardedAddsWarnings.Serialize(writer);
                mergeTree.DiscardedChangedsWarnings.Serialize(writer);
                mergeTree.AddsToApply.Serialize(writer);
                mergeTree.MovesToApply.Serialize(writer);
                mergeTree.DeletesToApply.Serialize(writer);
                mergeTree.DiscardedFSProtectionsWarnings.Serialize(writer);

                mergeTree.DestinationMoves.Serialize(writer);
                mergeTree.SourceMoves.Serialize(writer);
                mergeTree.FSProtectionsToApply.Serialize(writer);
                mergeTree.AddDependencies.Serialize(writer);
                mergeTree.MoveDependencies.Serialize(writer);

                // Each delete-delete warning carries its own owner table, written inside
                // SerializeDeleteDeleteWarning.
                writer.WriteInt(mergeTree.DeleteDeleteWarnings.Count);
                for (int i = 0; i < mergeTree.DeleteDeleteWarnings.Count; i++)
                {
                    SerializeDeleteDeleteWarning((Codice.CM.Common.Merge.DeleteDeleteWarning)(mergeTree.DeleteDeleteWarnings[i]), writer);
                }

                writer.WriteInt(mergeTree.PathInConflicWarnings.Count);
                for (int i = 0; i < mergeTree.PathInConflicWarnings.Count; i++)
                {
                    SerializePathInConflictWarning((Codice.CM.Common.Merge.PathInConflictWarning)(mergeTree.PathInConflicWarnings[i]), writer);
                }
            }

            /// <summary>
            /// Returns null for the false flag; otherwise fills a new MergeTreeResult's collections
            /// in the writer's order and then reads the two counted warning lists.
            /// </summary>
            static MergeTreeResult DeserializeMergeTreeResult(PlasticBinaryReader reader)
            {
                bool bTreeExists = reader.ReadBoolean();
                if (!bTreeExists)
                    return null;

                var mergeTree = new MergeTreeResult();

                mergeTree.FileConflicts.Deserialize(reader);
                mergeTree.ReadonlyXlinkConflicts.Deserialize(reader);
                mergeTree.WritableXlinkConflicts.Deserialize(reader);
                mergeTree.FilesModifiedOnSource.Deserialize(reader);
                mergeTree.DivergentMoveConflicts.Deserialize(reader);

                mergeTree.CyleMoveConflicts.Deserialize(reader);
                mergeTree.LoadedTwiceConflicts.Deserialize(reader);
                mergeTree.EvilTwins.Deserialize(reader);
                mergeTree.AddMoveConflicts.Deserialize(reader);
                mergeTree.MoveAddConflicts.Deserialize(reader);
                mergeTree.ChangeDeleteConflicts.Deserialize(reader);
                mergeTree.MoveDeleteConflicts.Deserialize(reader);
                mergeTree.DeleteChangeConflicts.Deserialize(reader);
                mergeTree.DeleteMoveConflicts.Deserialize(reader);
                mergeTree.MovedEvilTwins.Deserialize(reader);

                mergeTree.MoveSourceDeleteConflicts.Deserialize(reader);
                mergeTree.DeleteMoveSourceConflicts.Deserialize(reader);
                mergeTree.DiscardedMovesWarnings.Deserialize(reader);
                mergeTree.DiscardedDeletesWarnings.Deserialize(reader);
                mergeTree.DiscardedAddsWarnings.Deserialize(reader);
                mergeTree.DiscardedChangedsWarnings.Deserialize(reader);
                mergeTree.AddsToApply.Deserialize(reader);
                mergeTree.MovesToApply.Deserialize(reader);
                mergeTree.DeletesToApply.Deserialize(reader);
                mergeTree.DiscardedFSProtectionsWarnings.Deserialize(reader);

                mergeTree.DestinationMoves.Deserialize(reader);
                mergeTree.SourceMoves.Deserialize(reader);
                mergeTree.FSProtectionsToApply.Deserialize(reader);
                mergeTree.AddDependencies.Deserialize(reader);
                mergeTree.MoveDependencies.Deserialize(reader);

                // These counts are read as raw Int32 values; a count of 0 adds no warnings.
                int iDeleteDeleteWarningsCount = reader.ReadInt32();
                for (int i = 0; i < iDeleteDeleteWarningsCount; i++)
                {
                    mergeTree.DeleteDeleteWarnings.Add(DeserializeDeleteDeleteWarning(reader));
                }

                int iPathInConflictCount = reader.ReadInt32();
                for (int i = 0; i < iPathInConflictCount; i++)
                {
                    mergeTree.PathInConflicWarnings.Add(DeserializePathInConflictWarning(reader));
                }

                return mergeTree;
            }

            /// <summary>
            /// A fresh manager and owner dictionary per warning make each warning self-contained:
            /// two differences followed by their own owner table.
            /// </summary>
            static void SerializeDeleteDeleteWarning(Codice.CM.Common.Merge.DeleteDeleteWarning warning, PlasticBinaryWriter writer)
            {
                var onDeserializeOwners = new Dictionary<SEID, short>();
                var objectManager = new SerializedObjectManager(onDeserializeOwners, true, true);
                objectManager.SerializeDifference(warning.SrcDelete, false, SerializeHashInfo.Options.None, writer);
                objectManager.SerializeDifference(warning.DstDelete, false, SerializeHashInfo.Options.None, writer);

                var serializationHelper = new SerializationHelper();
                serializationHelper.SerializeSEIDHashtable(onDeserializeOwners, writer);
            }

            /// <summary>
            /// Reads both differences as DiffChanged, then the warning's owner table, and resolves
            /// owners on both differences before building the warning.
            /// </summary>
            static Codice.CM.Common.Merge.DeleteDeleteWarning DeserializeDeleteDeleteWarning(PlasticBinaryReader reader)
            {
                var objectManager = new SerializedObjectManager(null, true, true);
                var srcDelete = (DiffChanged)
                    objectManager.DeserializeDifference(false, SerializeHashInfo.Options.None, reader);
                var dstDelete = (DiffChanged)
                    objectManager.DeserializeDifference(false, SerializeHashInfo.Options.None, reader);

                var serializationHelper = new SerializationHelper();
                SEID[] seids = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);
                serializationHelper.ResolveSEIDFielsDifference(srcDelete, seids);
                serializationHelper.ResolveSEIDFielsDifference(dstDelete, seids);

                return new Codice.CM.Common.Merge.DeleteDeleteWarning(srcDelete, dstDelete);
            }

            /// <summary>
            /// Layout: the difference, its owner table, then the new name and the apply flag; here
            /// the table comes before the trailing fields.
            /// </summary>
            static void SerializePathInConflictWarning(Codice.CM.Common.Merge.PathInConflictWarning warning, PlasticBinaryWriter writer)
            {
                var onDeserializeOwners = new Dictionary<SEID, short>();
                var objectManager = new SerializedObjectManager(onDeserializeOwners, true, true);
                objectManager.SerializeDifference(warning.Diff, false, SerializeHashInfo.Options.None, writer);

                var serializationHelper = new SerializationHelper();
                serializationHelper.SerializeSEIDHashtable
                    (onDeserializeOwners, writer);

                writer.WriteString(warning.NewName);
                writer.WriteBool(warning.IsApplyOperation);
            }

            /// <summary>
            /// Owners are resolved as soon as the table is read, before the new name and apply flag
            /// are read from the stream.
            /// </summary>
            static Codice.CM.Common.Merge.PathInConflictWarning DeserializePathInConflictWarning(PlasticBinaryReader reader)
            {
                var objectManager = new SerializedObjectManager(null, true, true);
                var diff = (Codice.CM.Common.Merge.Difference) 
                    objectManager.DeserializeDifference(false, SerializeHashInfo.Options.None, reader);

                var serializationHelper = new SerializationHelper();
                SEID[] seids = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);
                serializationHelper.ResolveSEIDFielsDifference(diff, seids);

                string newName = reader.ReadString();
                bool isApplyOperation = reader.ReadBoolean();
                return new PathInConflictWarning(diff, newName, isApplyOperation);
            }
        }

        /// <summary>
        /// Lock requests; the extended form changes layout with the version number passed by the
        /// caller.
        /// </summary>
        public static class Lock
        {
            const char WK_ID_SEPARATOR = ':';

            /// <summary>
            /// Readers older than the workspace GUID field get it inside the name, as
            /// "name:guid"; an empty GUID leaves the name alone.
            /// </summary>
            public static string AppendWkIdToName(string wkName, Guid wkGuid)
            {
                // With a non-empty GUID, a workspace named "ws" becomes "ws:" followed by the
                // GUID's default text form.
                if (wkGuid == Guid.Empty)
                    return wkName;

                return string.Concat(wkName, WK_ID_SEPARATOR, wkGuid.ToString());
            }

            /// <summary>
            /// Order: branch id, workspace name (null sent as empty), then the item array.
            /// </summary>
            public static void SerializeLockRepSource(LockRepSource source, PlasticBinaryWriter writer)
            {
                writer.WriteLong(source.BranchId);
                writer.WriteString(source.WorkspaceName ?? string.Empty);
                SerializeLockRepItemArray(source.LockItems, writer);
            }

            public static LockRepSource DeserializeLockRepSource(PlasticBinaryReader reader)
            {
                LockRepSource source = new LockRepSource();
                source.BranchId = reader.ReadInt64();
                source.WorkspaceName = reader.ReadString();
                source.LockItems = DeserializeLockRepItemArray(reader);
                return source;
            }

            /// <summary>
            /// The workspace GUID travels on its own from version 2; version 1 carries it inside
            /// the workspace name.
            /// </summary>
            public static void SerializeExtendedLockRepSource(
                ExtendedLockRepSource source, byte version, PlasticBinaryWriter writer)
            {
                // Version 1 puts the GUID inside the name; version 2 and above write the plain
                // name and then the GUID separately.
                writer.WriteLong(source.BranchId);

                if (version < 2)
                {
                    writer.WriteString(AppendWkIdToName(
                        source.WorkspaceName ?? string.Empty, source.WorkspaceGuid));
                }
                else
                {
                    writer.WriteString(source.WorkspaceName ?? string.Empty);
                    SerializedObjectManager.SerializeGUID(source.WorkspaceGuid, writer);
                }

                // A null item array is written as a zero count.
                ExtendedLockRepItem[] items = source.LockItems ?? new ExtendedLockRepItem[0];
                writer.WriteInt(items.Length);
                foreach (ExtendedLockRepItem item in items)
                {
                    writer.WriteLong(item.ItemId);
                    writer.WriteLong(item.LoadedRevId);
                    writer.WriteLong(item.CopiedRevId);
                    writer.WriteString(item.CmPath ?? string.Empty);
                }
            }

            /// <summary>
            /// The version must match the one the writer used, because it decides whether a GUID
            /// field follows the name.
            /// </summary>
            public static ExtendedLockRepSource DeserializeExtendedLockRepSource(
                PlasticBinaryReader reader, byte version)
            {
                ExtendedLockRepSource source = new ExtendedLockRepSource();
                source.BranchId = reader.ReadInt64();
                source.WorkspaceName = reader.ReadString();

                if (version < 2)
                {
                    // The split uses the same separator as AppendWkIdToName and accepts the result
                    // only when there are exactly two parts and the second parses as a GUID.
                    string[] parts = source.WorkspaceName.Split(WK_ID_SEPARATOR);
                    Guid wkGuid;
                    // Otherwise the name is kept whole and the GUID stays at its default; a name
                    // "a:b" sent with a GUID splits into three parts and is not separated.
                    if (parts.Length == 2 && Guid.TryParse(parts[1], out wkGuid))
                    {
                        source.WorkspaceName = parts[0];
                        source.WorkspaceGuid = wkGuid;
                    }
                }
                else
                {
                    source.WorkspaceGuid = SerializedObjectManager.DeserializeGUID(reader);
                }

                int count = ReadLength(reader);
                source.LockItems = new ExtendedLockRepItem[count];
                for (int i = 0; i < count; i++)
                {
                    // Each item is four fields in the writer's order: item id, loaded revision,
                    // copied revision, path.
                    long itemId = reader.ReadInt64();
                    long loadedRevId = reader.ReadInt64();
                    long copiedRevId = reader.ReadInt64();
                    source.LockItems[i] = new ExtendedLockRepItem(
                        itemId, loadedRevId, copiedRevId, reader.ReadString());
                }

                return source;
            }

            /// <summary>
            /// A null array is sent as a zero count, and paths that are null go out as empty
            /// strings.
            /// </summary>
            public static void SerializeLockRepItemArray(LockRepItem[] items, PlasticBinaryWriter writer)
            {
                if (items == null)
                {
                    writer.WriteInt(0);
                    return;
                }

                writer.WriteInt(items.Length);
                foreach (LockRepItem item in items)
                {
                    writer.WriteLong(item.ItemId);
                    writer.WriteLong(item.RevId);
                    writer.WriteString(item.CmPath ?? string.Empty);
                }
            }

            /// <summary>
            /// Returns an empty array, not null, for a zero count; the count is checked by
            /// ReadLength.
            /// </summary>
            public static LockRepItem[] DeserializeLockRepItemArray(PlasticBinaryReader reader)
            {
                int count = ReadLength(reader);
                LockRepItem[] items = new LockRepItem[count];
                for (int i = 0; i < count; i++)
                {
                    long itemId = reader.ReadInt64();
                    long revId = reader.ReadInt64();
                    items[i] = new LockRepItem(itemId, revId, reader.ReadString());
                }

                return items;
            }
        }

        /// <summary>
        /// Annotate graphs, in which nodes can share ancestors, are sent as a table of distinct
        /// revisions followed by node records in depth-first order.
        /// </summary>
        public static class Annotate
        {
            /// <summary>
            /// Writes the graph through DoSerializeAnnotateNode and then the owner table the
            /// manager collected while writing revisions.
            /// </summary>
            public static void SerializeAnnotateNode(AnnotateNode annNode,
                bool bIncludeGuid, SerializeHashInfo.Options hashOptions,
                Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
            {
                var onDeserializeOwners = new Dictionary<SEID, short>();
                SerializedObjectManager manager =
                    new SerializedObjectManager(
                        onDeserializeOwners, true, true);

                DoSerializeAnnotateNode(
                    manager, annNode, bIncludeGuid, hashOptions, writer);

                SerializationHelper serHelper = new SerializationHelper();
                serHelper.SerializeSEIDHashtable(onDeserializeOwners, writer);
            }

            /// <summary>
            /// The owner table follows the graph, so owners are resolved only after the whole graph
            /// has been rebuilt.
            /// </summary>
            public static AnnotateNode DeserializeAnnotateNode(
                bool bIncludeGuid, SerializeHashInfo.Options hashOptions,
                Codice.CM.Common.Serialization.PlasticBinaryReader reader)
            {
                SerializedObjectManager manager =
                    new SerializedObjectManager(null, true, true);

                var rootNode = DoDeserializeAnnotateNode(manager, bIncludeGuid, hashOptions, reader);

                SerializationHelper serHelper = new SerializationHelper();
                SEID[] seids =
                    SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

                ResolveAnnotateNodeSeid(rootNode, seids, serHelper);

                return rootNode;
            }

            /// <summary>
            /// First sends each distinct revision once, then one record per distinct node: its
            /// revision id, ancestor count as a short and its ancestor ids.
            /// </summary>
            static void DoSerializeAnnotateNode(
                SerializedObjectManager manager, AnnotateNode annNode,
                bool bIncludeGuid, SerializeHashInfo.Options hashOptions,
                PlasticBinaryWriter writer)
            {
                var allRevInfos = GetAllRevisions(annNode);

                writer.WriteInt(allRevInfos.Count);

                foreach (var item in allRevInfos)
                {
                    manager.SerializeRevisionInfo(item, bIncludeGuid, hashOptions, writer);
                }

                // Used only as a set of visited revision ids; a node reached again writes no
                // record, and the reader links the node it already built instead of reading one.
                var processedNodes = new Dictionary<long, RevisionInfo>();
                var toProcessNodes = new Stack<AnnotateNode>();
                toProcessNodes.Push(annNode);

                AnnotateNode curAnn;
                Stack<AnnotateNode> ancestorsStack;
                while (toProcessNodes.Count > 0)
                {
                    curAnn = toProcessNodes.Pop();

                    if (processedNodes.ContainsKey(curAnn.RevInfo.Id))
                        continue;

                    processedNodes.Add(curAnn.RevInfo.Id, null);
                    writer.WriteLong(curAnn.RevInfo.Id);
                    // A null ancestor list is sent as a count of 0 and produces an empty list on
                    // the reader side.
                    writer.WriteShort(curAnn.Ancestors == null ? (short)0 : (short)curAnn.Ancestors.Count);

                    if (curAnn.Ancestors == null)
                        continue;

                    // Ancestors are reversed through a temporary stack so the first ancestor is
                    // popped first, giving records in the order the reader expects.
                    ancestorsStack = new Stack<AnnotateNode>();
                    foreach (AnnotateNode ancNode in curAnn.Ancestors)
                    {
                        writer.WriteLong(ancNode.RevInfo.Id);

                        ancestorsStack.Push(ancNode);
                    }

                    // For a root R with ancestors A and B, both having ancestor X, records go out
                    // as R, A, X, B, and the second visit to X writes nothing.
                    while (ancestorsStack.Count > 0)
                        toProcessNodes.Push(ancestorsStack.Pop());
                }
            }

            /// <summary>
            /// Breadth-first walk collecting each RevisionInfo once by id; the reader keys
            /// revisions by id, so the order of this list is not relied upon.
            /// </summary>
            static List<RevisionInfo> GetAllRevisions(AnnotateNode node)
            {
                var revInfos = new Dictionary<long, RevisionInfo>();
                var processedNodes = new Queue<AnnotateNode>();
                processedNodes.Enqueue(node);

                while (processedNodes.Count > 0)
                {
                    AnnotateNode curAnn = processedNodes.Dequeue();

                    if (revInfos.ContainsKey(curAnn.RevInfo.Id))
                        continue;

                    revInfos.Add(curAnn.RevInfo.Id, curAnn.RevInfo);

                    if (curAnn.Ancestors == null)
                        continue;

                    foreach (AnnotateNode ancNode in curAnn.Ancestors)
                        processedNodes.Enqueue(ancNode);
                }

                return new List<RevisionInfo>(revInfos.Values);
            }

            /// <summary>
            /// Rebuilds the graph with an explicit stack of pending links in the same depth-first
            /// order the writer used.
            /// </summary>
            static AnnotateNode DoDeserializeAnnotateNode(
                SerializedObjectManager manager,
                bool bIncludeGuid, SerializeHashInfo.Options hashOptions,
                PlasticBinaryReader reader)
            {
                var revInfos = ReadRevisionInfos(
                    manager, bIncludeGuid, hashOptions, reader);

                // we've deserialized an unexisting node
                if (revInfos.Count == 0)
                    return null;

                // The root entry uses -1 as its child id and holds the root node itself as Parent.
                Stack<DeserializeRecursion> recursiveConstruction =
                    new Stack<DeserializeRecursion>();
                var rootAnnotateNode = new AnnotateNode();
                recursiveConstruction.Push(new DeserializeRecursion(
                    rootAnnotateNode, -1));

                var revIdNodes =
                    new Dictionary<long, AnnotateNode>();

                while (recursiveConstruction.Count > 0)
                {
                    DeserializeRecursion current = recursiveConstruction.Pop();

                    AnnotateNode curNode;

                    // we are at root
                    if (current.IsRoot())
                    {
                        // The root node already exists, so its record fills it directly instead of
                        // creating and linking a new node.
                        curNode = current.Parent;
                    }
                    else
                    {
                        // An ancestor already built is linked again and its record is not read,
                        // matching the writer, which skips nodes it has already visited.
                        if (revIdNodes.TryGetValue(current.ChildRevId, out curNode))
                        {
                            current.Parent.Ancestors.Add(curNode);
                            continue;
                        }

                        curNode = new AnnotateNode();
                        current.Parent.Ancestors.Add(curNode);
                    }

                    long curRevId = reader.ReadInt64();
                    // A revision id missing from the table throws KeyNotFoundException.
                    curNode.RevInfo = revInfos[curRevId];

                    int ancestorsLength = reader.ReadInt16();

                    // The node is registered before its ancestors are processed, so later
                    // references to the same id reuse this instance.
                    revIdNodes.Add(curRevId, curNode);
                    curNode.Ancestors = new List<AnnotateNode>(ancestorsLength);

                    // Ancestor ids are pushed twice through stacks so the first ancestor listed is
                    // the first one popped, keeping reads in step with the writer's record order.
                    var reversedAncestors = new Stack<DeserializeRecursion>();
                    for (int i = 0; i < ancestorsLength; ++i)
                    {
                        var ancestorRevId = reader.ReadInt64();

                        reversedAncestors.Push(
                            new DeserializeRecursion(curNode, ancestorRevId));
                    }

                    while (reversedAncestors.Count > 0)
                        recursiveConstruction.Push(
                            reversedAncestors.Pop());
                }

                return rootAnnotateNode;
            }

            /// <summary>
            /// Reads the revision table into a dictionary keyed by Id; a duplicate Id makes Add
            /// throw, which the writer avoids because GetAllRevisions removes duplicates.
            /// </summary>
            static Dictionary<long, RevisionInfo> ReadRevisionInfos(
                SerializedObjectManager manager,
                bool bIncludeGuid, SerializeHashInfo.Options hashOptions,
                PlasticBinaryReader reader)
            {
                int revisionsLen = ReadLength(reader);
                var revisionsDict = new Dictionary<long, RevisionInfo>();

                for (int i = 0; i < revisionsLen; i++)
                {
                    RevisionInfo revInfo =
                        manager.DeserializeRevisionInfo(bIncludeGuid, hashOptions, reader);

                    revisionsDict.Add(revInfo.Id, revInfo);
                }

                return revisionsDict;
            }

            /// <summary>
            /// Breadth-first walk over the rebuilt graph resolving each revision's owner against
            /// the table.
            /// </summary>
            static void ResolveAnnotateNodeSeid(
                AnnotateNode annNode, SEID[] seids, SerializationHelper helper)
            {
                Queue<AnnotateNode> nodesToResolve = new Queue<AnnotateNode>();
                nodesToResolve.Enqueue(annNode);

                // Shared ancestors are reached more than once, and this set ensures each
                // revision's owner is resolved once instead of resolving an already resolved value
                // again.
                var alreadyResolved = new Dictionary<long, long>();
                while (nodesToResolve.Count > 0)
                {
                    AnnotateNode current = nodesToResolve.Dequeue();

                    if (alreadyResolved.ContainsKey(current.RevInfo.Id))
                        continue;

                    current.RevInfo.Owner =
                        helper.ResolveSEIDField(current.RevInfo.Owner, seids);
                    alreadyResolved.Add(current.RevInfo.Id, -1);

                    // Ancestors is never null here because the reader allocates a list for every
                    // node it builds.
                    foreach (AnnotateNode ancestor in current.Ancestors)
                    {
                        nodesToResolve.Enqueue(ancestor);
                    }
                }
            }

            /// <summary>
            /// A pending link: the node that receives the ancestor and the revision id of the
            /// ancestor to attach.
            /// </summary>
            class DeserializeRecursion
            {
                internal AnnotateNode Parent;
                internal long ChildRevId;

                internal DeserializeRecursion(AnnotateNode parent, long id)
                {
                    Parent = parent;
                    ChildRevId = id;
                }

                /// <summary>
                /// Only the root entry is created with -1, so this marks the first item popped.
                /// </summary>
                internal bool IsRoot()
                {
                    return ChildRevId == -1;
                }
            }
        }
    }
}
