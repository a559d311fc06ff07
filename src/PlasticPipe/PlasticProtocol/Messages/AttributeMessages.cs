/*
 * Defines the request messages for the attribute calls. Each message is a set of public fields
 * with a Serialize and a Deserialize that must write and read the same fields in the same order.
 * Every message starts with a version byte, then the repository id, then its own fields.
 * Deserialize takes the version from MethodVersion.DeserializeCheckVersionZero. Arrays and lists
 * go out as an Int32 count followed by their elements.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateAttributeMessage : INetworkMessage
    {
        /// <summary>
        /// Serialize writes this value first. Deserialize overwrites it with whatever
        /// MethodVersion.DeserializeCheckVersionZero returns.
        /// </summary>
        public byte Version = 0;
        public RepId RepId;
        public AttributeInfo AttributeInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Written with the single-item helper, which DeserializeSingleAttributeInfo mirrors on
            // the reading side.
            ObjectSerialization.SerializeSingleAttributeInfo(AttributeInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeInfo = ObjectSerialization.DeserializeSingleAttributeInfo(reader);
        }
    }

    public class DeleteAttributeMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long AttributeId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // A single Int64 follows the repository id, and Deserialize reads it back in the same
            // position.
            writer.WriteInt64(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
        }
    }

    public class RenameAttributeMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long AttributeId;
        public string NewName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(AttributeId);
            // The new name comes after the id, so the reader must take the Int64 before the
            // string.
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
            NewName = reader.ReadString();
        }
    }

    public class AddAttributesToObjectsMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long AttributeId;
        public long[] ObjectIds;
        public string[] AttributeValues;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(AttributeId);
            // Ids and values are written as two independently counted runs. For example, 3 ids and
            // 2 values are written as 3, three Int64s, 2, two strings. A null array throws here on
            // Length.
            writer.WriteInt32(ObjectIds.Length);
            foreach (long id in ObjectIds)
                writer.WriteInt64(id);
            writer.WriteInt32(AttributeValues.Length);
            foreach (string value in AttributeValues)
                writer.WriteString(value);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
            // Reads the two runs in the writer's order: the id count and the ids, then the value
            // count and the strings. A count of 0 gives an empty array, not null.
            int count = reader.ReadInt32();
            List<long> temp = new List<long>();
            for (int i = 0; i < count; i++)
            {
                temp.Add(reader.ReadInt64());
            }
            ObjectIds = temp.ToArray();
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
        public RepId RepId;
        public long ObjectId;
        public long AttributeId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // ObjectId goes before AttributeId, and Deserialize reads them in that order. Both are
            // Int64, so swapping either side would mix the two ids without any error.
            writer.WriteInt64(ObjectId);
            writer.WriteInt64(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjectId = reader.ReadInt64();
            AttributeId = reader.ReadInt64();            
        }
    }

    public class GetAttributeInfoMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public long AttributeId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(AttributeId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeId = reader.ReadInt64();
        }
    }

    public class GetAttributeInfoByNameMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public string AttributeName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The name is the only field after the repository id.
            writer.WriteString(AttributeName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeName = reader.ReadString();
        }
    }

    public class GetAttributeRealizationForObjectsMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        /// <summary>
        /// Untyped list. Serialize unboxes each element as long, so an element of another type,
        /// such as a boxed int, throws InvalidCastException when the message is written.
        /// </summary>
        public IList ObjectIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The count comes from the list's Count, followed by one Int64 per element.
            writer.WriteInt32(ObjectIds.Count);
            foreach (long id in ObjectIds)
                writer.WriteInt64(id);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            int count = reader.ReadInt32();
            // Deserialize always builds a List<long>, so a received message holds long values that
            // Serialize can write again.
            ObjectIds = new List<long>();
            for (int i = 0; i < count; i++)
            {
                ObjectIds.Add(reader.ReadInt64());
            }
        }
    }

}
