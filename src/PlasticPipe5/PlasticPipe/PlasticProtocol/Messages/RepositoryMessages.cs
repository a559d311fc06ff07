/*
 * Defines the request and response messages for repository links, item locks and markers. Each
 * Serialize writes a version byte through MethodVersion and then its fields in a fixed order, and
 * Deserialize reads them back in that same order, so a new field has to be added at the same
 * position in both. Requests aimed at a repository put its id right after the version byte. Lists
 * are sent as an Int32 count followed by the items, and a negative count is rejected on reading.
 * Marker lists also append a table of security identifiers, which is read after the markers and
 * used to resolve each marker's owner.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    //RenameLinkMessage
    public class RenameLinkMessage: INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(LinkId);
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // WriteLong on the writer pairs with ReadInt64 here; both sides must use the same
            // 64-bit width, or NewName and everything after it would be read from the wrong
            // offset.
            LinkId = reader.ReadInt64();
            NewName = reader.ReadString();
        }

        /// <summary>
        /// Defaults to 0, the only value MethodVersion.Deserialize accepts; any other value makes
        /// the receiving side throw before it reads the rest of the message.
        /// </summary>
        public byte Version = 0;

        public long RepId;
        public long LinkId;
        public string NewName;
    }
        
    //LinkObjectsMessage
    public class LinkObjectsMessage: INetworkMessage
    {
        /// <summary>
        /// The layout is the link name, then the source id, then the destination id. Swapping
        /// SrcObjId and DstObjId here without doing the same in Deserialize would silently reverse
        /// the link on the receiving side.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(LinkName);
            writer.WriteLong(SrcObjId);
            writer.WriteLong(DstObjId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkName = reader.ReadString();
            SrcObjId = reader.ReadInt64();
            DstObjId = reader.ReadInt64();
        }

        public byte Version = 0;

        public long RepId;
        public string LinkName;
        public long SrcObjId;
        public long DstObjId;
    }

    //LinkObjectsWithUtcTimeTicksMessage
    public class LinkObjectsWithUtcTimeTicksMessage: INetworkMessage
    {
        /// <summary>
        /// This uses the same layout as LinkObjectsMessage plus one unsigned 64-bit tick count at
        /// the end, so the leading fields of the two messages line up byte for byte.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(LinkName);
            writer.WriteLong(SrcObjId);
            writer.WriteLong(DstObjId);
            writer.WriteUlong(UtcTimeTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkName = reader.ReadString();
            SrcObjId = reader.ReadInt64();
            DstObjId = reader.ReadInt64();
            // The ticks are read as unsigned, matching WriteUlong in Serialize; they are the last
            // field, so a reader must not expect anything after them.
            UtcTimeTicks = reader.ReadUInt64();
        }

        public byte Version = 0;

        public long RepId;
        public string LinkName;
        public long SrcObjId;
        public long DstObjId;

        public ulong UtcTimeTicks;
    }

    //UnlinkObjectsMessage
    public class UnlinkObjectsMessage: INetworkMessage
    {
        /// <summary>
        /// The link to remove is named by its link name plus both object ids, in the same order
        /// LinkObjectsMessage uses, not by a link id.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(LinkName);
            writer.WriteLong(SrcObjId);
            writer.WriteLong(DstObjId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkName = reader.ReadString();
            SrcObjId = reader.ReadInt64();
            DstObjId = reader.ReadInt64();
        }

        public byte Version = 0;

        public long RepId;
        public string LinkName;
        public long SrcObjId;
        public long DstObjId;
    }

    //GetLinkInfoMessage
    public class GetLinkInfoMessage: INetworkMessage
    {
        /// <summary>
        /// This looks a link up by its numeric id; GetLinkInfoByNameMessage sends a name string in
        /// the same position instead.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(LinkId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkId = reader.ReadInt64();
        }

        public byte Version = 0;

        public long RepId;
        public long LinkId;
    }

    //LinkInfoResponseMessage
    public class LinkInfoResponseMessage: INetworkMessage
    {
        /// <summary>
        /// No repository id is sent here. After the version byte, the whole body is handed to
        /// ObjectSerialization, so the layout is whatever that helper writes and reads.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleLinkInfo(LinkInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            LinkInfo = ObjectSerialization.DeserializeSingleLinkInfo(reader);
        }

        public byte Version = 0;

        public LinkInfo LinkInfo;
    }

    //GetLinkInfoByNameMessage
    public class GetLinkInfoByNameMessage: INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(LinkName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkName = reader.ReadString();
        }

        public byte Version = 0;

        public long RepId;
        public string LinkName;
    }

    //LinkExistsMessage
    public class LinkExistsMessage: INetworkMessage
    {
        /// <summary>
        /// This has the same field order as LinkObjectsMessage, so a sender building one from the
        /// other must keep source before destination.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(LinkName);
            writer.WriteLong(SrcObjId);
            writer.WriteLong(DstObjId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkName = reader.ReadString();
            SrcObjId = reader.ReadInt64();
            DstObjId = reader.ReadInt64();
        }

        public byte Version = 0;

        public long RepId;
        public string LinkName;
        public long SrcObjId;
        public long DstObjId;
    }

    //GetLinkListMessage
    public class GetLinkListMessage: INetworkMessage
    {
        /// <summary>
        /// Only the version byte and the repository id go on the wire; the request carries no
        /// filter fields.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }

        public byte Version = 0;

        public long RepId;
    }

    //LinkInfoArrayResponseMessage
    public class LinkInfoArrayResponseMessage: INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // How the array is laid out, including how a null or empty array is encoded, is left
            // entirely to ObjectSerialization.
            ObjectSerialization.SerializeLinkInfoArray(LinkInfoArray, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            LinkInfoArray = ObjectSerialization.DeserializeLinkInfoArray(reader);
        }

        public byte Version = 0;

        public LinkInfo[] LinkInfoArray;
    }        

    //ExistsIntervalToMessage
    public class ExistsIntervalToMessage: INetworkMessage
    {
        /// <summary>
        /// Three object ids follow the link name in the order InitObj, FinalObj, DstObj;
        /// Deserialize reads them in the same order, so renaming or reordering one side alone would
        /// mix up the interval bounds.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(LinkName);
            writer.WriteLong(InitObj);
            writer.WriteLong(FinalObj);
            writer.WriteLong(DstObj);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LinkName = reader.ReadString();
            InitObj = reader.ReadInt64();
            FinalObj = reader.ReadInt64();
            DstObj = reader.ReadInt64();
        }

        public byte Version = 0;

        public long RepId;
        public string LinkName;
        public long InitObj;
        public long FinalObj;
        public long DstObj;
    }

    //LockMessage
    public class LockMessage:INetworkMessage
    {
        /// <summary>
        /// The layout is an Int32 count, then for each lock its GUID followed by its path, then the
        /// workspace name once after the list. For two locks the stream is version, 2, guid1,
        /// path1, guid2, path2, WkName. Locks must be set, because Length is read without a null
        /// check.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize (writer, Version);
            writer.WriteInt (Locks.Length);
            for (int i=0;i<Locks.Length;i++)
            {
                SerializedObjectManager.SerializeGUID (Locks[i].ItemGuid, writer);
                writer.WriteString (Locks[i].CmPath);
            }

            writer.WriteString(WkName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize (reader);
            int count = reader.ReadInt32 ();
            // A negative count cannot come from Serialize, which writes an array length, so it is
            // rejected before any entries are read. A count of 0 gives an empty array, not null.
            if (count < 0)
                throw new System.IO.InvalidDataException("Invalid lock count");
            System.Collections.Generic.List<LockItem> locks =
                new System.Collections.Generic.List<LockItem>();
            for (int i=0;i<count;i++)
                locks.Add(new LockItem(SerializedObjectManager.DeserializeGUID (reader),reader.ReadString ()));
            Locks = locks.ToArray();

            // The workspace name is read only after every lock entry, because Serialize writes it
            // after the loop.
            WkName = reader.ReadString();
        }

        public byte Version = 0;

        public LockItem[] Locks;
        public string WkName;
    }

    //UnlockMessage
    public class UnlockMessage:INetworkMessage
    {
        /// <summary>
        /// This uses the same lock list layout as LockMessage but with no trailing workspace name,
        /// so the two messages cannot be read with each other's Deserialize.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize (writer, Version);
            writer.WriteInt (Locks.Length);
            for (int i=0;i<Locks.Length;i++)
            {
                SerializedObjectManager.SerializeGUID (Locks[i].ItemGuid, writer);
                writer.WriteString (Locks[i].CmPath);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize (reader);
            int count = reader.ReadInt32 ();
            if (count < 0)
                throw new System.IO.InvalidDataException("Invalid lock count");
            System.Collections.Generic.List<LockItem> locks =
                new System.Collections.Generic.List<LockItem>();
            for (int i=0;i<count;i++)
                locks.Add(new LockItem(SerializedObjectManager.DeserializeGUID (reader),reader.ReadString ()));
            Locks = locks.ToArray();
        }

        public byte Version = 0;

        public LockItem[] Locks;
    }

    // LocksListResponseMessage
    public class LocksListResponseMessage: INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt(Locks.Count);
            for(int i = 0; i < Locks.Count; i++)
            {
                // Each entry has four fields: the item GUID, the item path, then SEIDData and
                // WkName, both as strings.
                SerializedObjectManager.SerializeGUID(Locks[i].ItemLock.ItemGuid, writer);
                writer.WriteString(Locks[i].ItemLock.CmPath);
                writer.WriteString(Locks[i].SEIDData);
                writer.WriteString(Locks[i].WkName);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            int count = reader.ReadInt32();
            if (count < 0)
                throw new System.IO.InvalidDataException("Invalid lock count");
            // Unlike the lock request messages, the result stays a list and is not turned into an
            // array.
            Locks = new System.Collections.Generic.List<LockInfo>();
            for(int i = 0; i < count; i++)
            {
                LockItem itemLock = new LockItem(
                    SerializedObjectManager.DeserializeGUID(reader),
                    reader.ReadString());

                // The two ReadString calls run left to right. The first returns what Serialize
                // wrote from SEIDData and the second what it wrote from WkName, and they reach
                // LockInfo in that order.
                Locks.Add(new LockInfo(itemLock, reader.ReadString(), reader.ReadString()));
            }
        }

        public byte Version = 0;

        public System.Collections.Generic.IList<LockInfo> Locks;
    }

    //CreateMarkerMessage
    public class CreateMarkerMessage: INetworkMessage
    {
        /// <summary>
        /// The repository id goes before the marker body, and the marker body's layout is owned by
        /// ObjectSerialization.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
        }

        public byte Version = 0;

        public long RepId;
        public MarkerInfo MarkerInfo;
    }

    //CreateMarkerWithUtcTimeTicksMessage
    public class CreateMarkerWithUtcTimeTicksMessage: INetworkMessage
    {
        /// <summary>
        /// This is the same as CreateMarkerMessage with the unsigned UTC tick count appended after
        /// the marker info.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
            writer.WriteUlong(UtcTimeTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
            UtcTimeTicks = reader.ReadUInt64();
        }

        public byte Version = 0;

        public long RepId;

        public MarkerInfo MarkerInfo;
        public ulong UtcTimeTicks;
    }

    //DeleteMarkerMessage
    public class DeleteMarkerMessage: INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(MarkerId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
        }

        public byte Version = 0;

        public long RepId;
        public long MarkerId;
    }

    //RenameMarkerMessage
    public class RenameMarkerMessage: INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The marker id precedes the new name; the read side expects Int64 then string.
            writer.WriteLong(MarkerId);
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
            NewName = reader.ReadString();
        }

        public byte Version = 0;

        public long RepId;
        public long MarkerId;
        public string NewName;
    }

    //MarkChangesetMessage
    public class MarkChangesetMessage: INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The marker id is written before the changeset id; both are Int64, so swapping them
            // would still parse but would attach the wrong marker to the wrong changeset.
            writer.WriteLong(MarkerId);
            writer.WriteLong(CsetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
            CsetId = reader.ReadInt64();
        }

        public byte Version = 0;

        public long RepId;
        public long MarkerId;
        public long CsetId;
    }

    //GetMarkerInfoMessage
    public class GetMarkerInfoMessage: INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(MarkerId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
        }

        public byte Version = 0;

        public long RepId;
        public long MarkerId;
    }

    //GetMarkerInfoByNameMessage
    public class GetMarkerInfoByNameMessage: INetworkMessage
    {
        /// <summary>
        /// This selects the marker by name, where GetMarkerInfoMessage sends a numeric id in the
        /// same position.
        /// </summary>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(MarkerName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerName = reader.ReadString();
        }

        public byte Version = 0;

        public long RepId;
        public string MarkerName;
    }

    //GetMarkerListMessage
    public class GetMarkerListMessage: INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }

        public byte Version = 0;

        public long RepId;
    }

    //MarkerInfoResponseMessage
    public class MarkerInfoResponseMessage: INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Like LinkInfoResponseMessage, no repository id is sent; only the version byte and
            // the serialized marker body.
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
        }

        public byte Version = 0;

        public MarkerInfo MarkerInfo;
    }

    // MarkerInfoListResponseMessage
    public class MarkerInfoListResponseMessage: INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The marker array uses this class's own helpers rather than ObjectSerialization,
            // because it appends a security identifier table after the markers.
            SerializeMarkerInfoArray(MarkerInfoList, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            MarkerInfoList = DeserializeMarkerInfoArray(reader);
        }

        public static void SerializeMarkerInfoArray(MarkerInfo[] mkInfos, PlasticBinaryWriter writer)
        {
            // A null array and an empty array are written the same way, as a bare count of 0 with
            // no table after it, so the reader returns an empty array for both.
            if (mkInfos == null || mkInfos.Length == 0)
            {
                writer.WriteInt(0);
                return;
            }

            writer.WriteInt(mkInfos.Length);

            // The hashtable is shared with the object manager while the markers are serialized and
            // is written only after the loop, so every marker must go through SerializeMarkerInfo
            // before SerializeSEIDHashtable runs.
            System.Collections.Hashtable seids = new System.Collections.Hashtable();
            SerializedObjectManager objectManager = new SerializedObjectManager(seids, true, true);

            foreach (MarkerInfo mkInfo in mkInfos)
            {
                objectManager.SerializeMarkerInfo(mkInfo, writer);
            }

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(seids, writer);
        }

        public static MarkerInfo[] DeserializeMarkerInfoArray(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            // When the count is 0 the method returns before reading any table, matching the
            // writer's early return; reading a table here would consume bytes belonging to
            // whatever follows.
            if (count == 0)
                return new MarkerInfo[0];

            // Negative counts are checked only after the zero case, so 0 never reaches this test.
            if (count < 0)
                throw new System.IO.InvalidDataException("Invalid marker count");

            System.Collections.Generic.List<MarkerInfo> markers =
                new System.Collections.Generic.List<MarkerInfo>();

            SerializedObjectManager objectManager = new SerializedObjectManager(
                new System.Collections.Hashtable(), true, true);

            for (int i = 0; i < count; i++)
            {
                // The "as" cast yields null if the object manager returns something other than a
                // MarkerInfo. Such entries stay in the array and are skipped when owners are
                // resolved.
                markers.Add(objectManager.DeserializeMarkerInfo(reader) as MarkerInfo);
            }

            MarkerInfo[] arrays = markers.ToArray();

            SerializationHelper helper = new SerializationHelper();
            // The identifier table is read only once all markers are read, because the writer
            // appends it after its loop.
            SEID[] seids = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);

            foreach (MarkerInfo link in arrays)
            {
                if (link == null)
                    continue;

                // Each non-null marker's Owner is replaced by whatever ResolveSEIDField returns
                // for it against the table just read, so owners are usable only after this loop
                // finishes.
                link.Owner = helper.ResolveSEIDField(link.Owner, seids);
            }

            return arrays;
        }

        public byte Version = 0;

        public MarkerInfo[] MarkerInfoList;
    }
}
