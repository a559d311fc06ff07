/*
 * Defines the wire messages for attribute, branch and simple value operations, each implementing
 * INetworkMessage with a Serialize and a matching Deserialize. Every message writes its Version
 * through MethodVersion first, then its fields in a fixed order. Deserialize must read the same
 * fields in the same order, because the stream carries no field names and a mismatch shifts every
 * later read. Repository ids, GUIDs, SEIDs and domain objects go through shared serializer
 * helpers, while collections are written as an int count followed by the elements. Null handling
 * differs per message: StringMessage uses a flag, ByteArrayMessage a -1 length and
 * DataPacketMessage a zero size, while the collection messages read Count or Length directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

using PlasticPipe5;
using PlasticPipe5.PlasticPipe;
using PlasticPipe5.PlasticPipe.PlasticProtocol;
using PlasticPipe5.Codice.CM.Common;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class CreateAttributeMessage : INetworkMessage
    {
        /// <summary>
        /// Version defaults to 0 on a new message; Deserialize replaces it with the value read, so
        /// a received message reports the sender's version, not 0.
        /// </summary>
        public byte Version = 0;
        public long RepId;
        public AttributeInfo AttributeInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleAttributeInfo(AttributeInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeInfo = ObjectSerialization.DeserializeSingleAttributeInfo(reader);
        }
    }

    public class DeleteAttributeMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long AttributeId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
        }
    }

    public class RenameAttributeMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long AttributeId;
        public string NewName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // AttributeId is written before NewName in both methods; reordering only one side
            // would make the reader take id bytes as string data.
            writer.WriteLong(AttributeId);
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
            NewName = reader.ReadString();
        }
    }

    public class AddAttributesToObjectsMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long AttributeId;
        public LongArray ObjectIds;
        public string[] AttributeValues;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(AttributeId);
            // The count comes from ObjectIds.Length while the loop walks ObjectIds.Data, so the
            // two must agree, or the reader takes a wrong number of ids and misreads the values
            // that follow.
            writer.WriteInt(ObjectIds.Length);
            foreach (long id in ObjectIds.Data)
                writer.WriteLong(id);
            // Values carry their own count, so this code does not require one value per id; for
            // example, 3 ids and 1 value serialize as count 3, three longs, count 1, one string.
            writer.WriteInt(AttributeValues.Length);
            foreach (string value in AttributeValues)
                writer.WriteString(value);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
            // The ids are gathered in a List because their number is known only from the stream; a
            // count of 0 yields an empty LongArray rather than null.
            int count = reader.ReadInt32();
            List<long> temp = new List<long>();
            for (int i = 0; i < count; i++)
            {
                temp.Add(reader.ReadInt64());
            }
            ObjectIds = new LongArray(temp.ToArray());
            count = reader.ReadInt32();
            List<string> values = new List<string>();
            for (int i = 0; i < count; i++)
            {
                values.Add(reader.ReadString());
            }
            AttributeValues = values.ToArray();
        }
    }

    public class DeleteAttributeFromObjectMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long ObjectId;
        public long AttributeId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Both fields are longs, so writing them in a different order from the reads would
            // silently swap object and attribute ids instead of failing.
            writer.WriteLong(ObjectId);
            writer.WriteLong(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjectId = reader.ReadInt64();
            AttributeId = reader.ReadInt64();            
        }
    }

    public class GetAttributeInfoMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long AttributeId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
        }
    }

    public class GetAttributeInfoByNameMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public string AttributeName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(AttributeName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeName = reader.ReadString();
        }
    }

    public class GetAttributeRealizationForObjectsMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public IList ObjectIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt(ObjectIds.Count);
            // ObjectIds is a non-generic IList, so each element is unboxed to long here; an
            // element stored as a boxed int, for example, throws InvalidCastException partway
            // through the write.
            foreach (long id in ObjectIds)
                writer.WriteLong(id);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            int count = reader.ReadInt32();
            // The reader always fills the field with a List<long>, so a received message holds
            // only longs.
            ObjectIds = new List<long>();
            for (int i = 0; i < count; i++)
            {
                ObjectIds.Add(reader.ReadInt64());
            }
        }
    }

    public class GetAttributeRealizationForObjectsByAttNameMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public string Attribute;
        /// <summary>
        /// Unlike the message above, ObjectIds is a generic IList&lt;long&gt;, so no unboxing
        /// happens when writing.
        /// </summary>
        public IList<long> ObjectIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(Attribute);
            writer.WriteInt(ObjectIds.Count);
            foreach (long id in ObjectIds)
                writer.WriteLong(id);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Attribute = reader.ReadString();
            int count = reader.ReadInt32();
            ObjectIds = new List<long>();
            for (int i = 0; i < count; i++)
            {
                ObjectIds.Add(reader.ReadInt64());
            }
        }
    }

    public class GetAttributeRealizationForValuesMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public string Attribute;
        public IList<string> Values;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(Attribute);
            writer.WriteInt(Values.Count);
            foreach (string val in Values)
                writer.WriteString(val);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Attribute = reader.ReadString();
            int count = reader.ReadInt32();
            Values = new List<string>();
            for (int i = 0; i < count; i++)
            {
                Values.Add(reader.ReadString());
            }
        }
    }

    /// <summary>
    /// Its bytes are laid out exactly like GetAttributeInfoByNameMessage (version, repository id,
    /// name string), so the two types cannot be told apart from their bytes alone.
    /// </summary>
    public class GetValuesForAttributeMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public string AttributeName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(AttributeName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeName = reader.ReadString();
        }
    }

    public class AttributeInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public AttributeInfo AttributeInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleAttributeInfo(AttributeInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            AttributeInfo = ObjectSerialization.DeserializeSingleAttributeInfo(reader);
        }
    }

    public class AttributeRealizationInfoListResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public List<AttributeRealizationInfo> AttrRealizationList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The list is copied into an array because the shared serializer takes an array; a
            // null list throws a NullReferenceException at Count.
            AttributeRealizationInfo[] array = new AttributeRealizationInfo[AttrRealizationList.Count]; 
            AttrRealizationList.CopyTo(array);
            ObjectSerialization.SerializeAttributeRealizationInfoArray(array, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            // Wraps the deserialized array in a new list, so the field on a received message is
            // never shared with the serializer's array.
            AttrRealizationList = new List<AttributeRealizationInfo>(ObjectSerialization.DeserializeAttributeRealizationInfoArray(reader));
        }
    }

    public class BoolResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public bool Response;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteBool(Response);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            Response = reader.ReadBoolean();            
        }
    }

    public class Int32Message : INetworkMessage
    {
        public byte Version = 0;
        public int Int32;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // This message, BoolResponseMessage and Int64ResponseMessage each carry one primitive
            // after the version, so the read width must match the write: ReadInt32 for WriteInt
            // and ReadInt64 for WriteLong.
            writer.WriteInt(Int32);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            Int32 = reader.ReadInt32();
        }
    }

    public class Int64ResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public long Response;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteLong(Response);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            Response = reader.ReadInt64();
        }
    }

    public class StringMessage : INetworkMessage
    {
        public byte Version = 0;
        public string Str;
        
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // A bool flag precedes the string so that null survives the round trip: null writes
            // only false, while "abc" writes true and then the string.
            writer.WriteBool(Str != null);
            if (Str != null)
                writer.WriteString(Str);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            // When the flag is false, Str is not assigned, so it keeps its current value, which is
            // null on a fresh instance.
            if (reader.ReadBoolean())
                Str = reader.ReadString();
        }
    }

    public class StringArrayResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public string[] Response;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // There is no null flag here, so a null Response throws at Length; an empty array
            // writes only a count of 0.
            writer.WriteInt(Response.Length);
            for (int i = 0; i < Response.Length; i++)
                writer.WriteString(Response[i]);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            int length = reader.ReadInt32();
            List<string> response = new List<string>();
            for (int i = 0; i < length; i++)
            {
                response.Add(reader.ReadString());
            }
            Response = response.ToArray();
        }
    }

    /// <summary>
    /// Carries only the version, and serves wherever a call has no arguments or no result.
    /// </summary>
    public class VoidMessage : INetworkMessage
    {
        public byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
        }
    }

    public class DataPacketMessage : INetworkMessage
    {
        public byte Version = 0;
        public DataPacket DataPacket;

        public void Serialize(PlasticBinaryWriter writer)
        {
            try
            {
                MethodVersion.Serialize(writer, Version);

                // A null packet is sent as size 0 without touching any buffer, but Deserialize
                // always creates a DataPacket, so the receiving side never gets null back.
                if (DataPacket == null)
                {
                    writer.WriteInt(0);
                    return;
                }

                // Only GetSize() bytes of the buffer are written, and that same size goes first as
                // the length prefix.
                byte[] data = DataPacket.GetBuffer();
                writer.WriteInt((int)DataPacket.GetSize());
                writer.WriteBytes(data, 0, (int)DataPacket.GetSize());
            }
            finally
            {
                // ReleaseBuffer runs whenever the packet is non-null, even if a write threw, and
                // even if GetBuffer was never reached because the version write failed.
                if (DataPacket != null)
                    DataPacket.ReleaseBuffer();
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            // Reading the size and bytes is left to InitFromReader, which has to consume the int
            // size plus data that Serialize writes for the stream to stay aligned.
            DataPacket = new DataPacket();
            DataPacket.InitFromReader(reader);
        }
    }

    public class SEIDMessage : INetworkMessage
    {
        public byte Version = 0;
        public SEID SEID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedSecurityObjectManager.SerializeSEID(SEID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            SEID = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    public class GuidMessage : INetworkMessage
    {
        public byte Version = 0;
        public Guid Guid;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeGUID(Guid, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            Guid = SerializedObjectManager.DeserializeGUID(reader);
        }
    }

    public class ByteArrayMessage : INetworkMessage
    {
        public byte Version = 0;
        public byte[] ByteArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // A length of -1 marks null, so null stays distinct from an empty array, which is
            // written as length 0 with no bytes.
            if (ByteArray == null)
            {                
                writer.WriteInt(-1);
                return;
            }
            writer.WriteInt(ByteArray.Length);
            writer.WriteBytes(ByteArray, 0, ByteArray.Length);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            int length = reader.ReadInt32();
            // A length of -1 returns without assigning, which leaves ByteArray null on a fresh
            // instance; any other negative length is rejected with InvalidDataException.
            if (length == -1)
                return;
            if (length < 0)
                throw new InvalidDataException();
            ByteArray = ReadBytes(reader, length);
        }

        /// <summary>
        /// Reads exactly length bytes in chunks of at most 81920, so memory grows with the bytes
        /// actually received rather than being allocated up front from a length read off the
        /// stream. If each read is full, length 200000 takes 81920, 81920 and then 36160 bytes.
        /// Length 0 makes a zero-size chunk, skips the loop and returns an empty array.
        /// </summary>
        private static byte[] ReadBytes(PlasticBinaryReader reader, int length)
        {
            MemoryStream buffer = new MemoryStream();
            byte[] chunk = new byte[Math.Min(length, 81920)];
            int remaining = length;
            while (remaining > 0)
            {
                int read = reader.Read(chunk, 0, Math.Min(remaining, chunk.Length));
                // A read of 0 means the stream ended before length bytes arrived, so this throws
                // EndOfStreamException rather than looping forever or returning a short array.
                if (read <= 0)
                    throw new EndOfStreamException();
                buffer.Write(chunk, 0, read);
                // Read may return fewer bytes than asked for, so remaining drops by the actual
                // count, and the next pass asks only for what is still missing.
                remaining -= read;
            }
            return buffer.ToArray();
        }
    }

    /// <summary>
    /// Unlike the attribute messages it has no RepId field; the whole payload after the version is
    /// the serialized BranchInfo.
    /// </summary>
    public class CreateBranchMessage : INetworkMessage
    {
        public byte Version = 0;
        public BranchInfo BranchInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
        }
    }

    public class CreateBranchWithUtcTimeTicksMessage : INetworkMessage
    {
        public byte Version = 0;
        public BranchInfo BranchInfo;
        public ulong UtcTimeTicks;
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);
            // UtcTimeTicks is appended after the branch info as an unsigned 64-bit value and read
            // back from that same position, so it must stay last on both sides.
            writer.WriteUlong(UtcTimeTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
            UtcTimeTicks = reader.ReadUInt64();
        }
    }

    /// <summary>
    /// Uses the same layout as DeleteAttributeMessage: version, repository id, then a single long
    /// id.
    /// </summary>
    public class DeleteBranchMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long BranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }
    }
}
