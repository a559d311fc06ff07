/*
 * Defines the request and response messages for attribute queries, each writing and reading its
 * fields in one fixed order over the Plastic binary writer and reader. Every message starts with a
 * version byte through MethodVersion, and Deserialize must read fields in exactly the order
 * Serialize wrote them. Lists travel as an Int32 count followed by that many items. Structured
 * attribute objects are handed to ObjectSerialization rather than written field by field.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Request that carries a repository, an attribute name and the ids of the objects to look the
    /// attribute up on.
    /// </summary>
    public class GetAttributeRealizationForObjectsByAttNameMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string Attribute;

        /// <summary>
        /// Must be non-null before Serialize, which reads its Count directly; Deserialize always
        /// replaces it with a new List.
        /// </summary>
        public IList<long> ObjectIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(Attribute);
            // The count goes before the ids so the reader knows how many Int64 values follow; for
            // three ids the payload after the name is 4 bytes of count plus 24 bytes of ids.
            writer.WriteInt32(ObjectIds.Count);
            foreach (long oid in ObjectIds)
                writer.WriteInt64(oid);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Attribute = reader.ReadString();
            int oidCount = reader.ReadInt32();
            // A fresh list is built even when the count is zero, so a received message never has a
            // null ObjectIds.
            ObjectIds = new List<long>();
            for (int i = 0; i < oidCount; i++)
                ObjectIds.Add(reader.ReadInt64());
        }
    }

    public class GetValuesForAttributeMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string AttributeName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(AttributeName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeName = reader.ReadString();
        }
    }

    public class AttributeInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public AttributeInfo AttributeInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleAttributeInfo(AttributeInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            AttributeInfo = ObjectSerialization.DeserializeSingleAttributeInfo(reader);
        }
    }

    public class AttributeRealizationInfoListResponseMessage : INetworkMessage
    {
        public byte Version;
        public List<AttributeRealizationInfo> AttrRealizationList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The list is copied into an array because the ObjectSerialization helper takes an
            // array rather than a list.
            AttributeRealizationInfo[] attrsSerialization =
                new AttributeRealizationInfo[AttrRealizationList.Count];
            AttrRealizationList.CopyTo(attrsSerialization);

            ObjectSerialization.SerializeAttributeRealizationInfoArray(
                attrsSerialization, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            AttributeRealizationInfo[] attrsSerialization =
                ObjectSerialization.DeserializeAttributeRealizationInfoArray(reader);

            // Wraps the received array in a new List so callers get the same field type the sender
            // filled in.
            AttrRealizationList = new List<AttributeRealizationInfo>(attrsSerialization);
        }
    }

    public class ValuesForAttributeResponseMessage : INetworkMessage
    {
        public byte Version;
        /// <summary>
        /// Non-generic list whose elements must all be strings, because Serialize casts each one to
        /// string in its foreach.
        /// </summary>
        public IList AttributeValues;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt32(AttributeValues.Count);
            foreach (string attvalue in AttributeValues)
                writer.WriteString(attvalue);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int attValuesCount = reader.ReadInt32();
            List<string> attValues = new List<string>();
            for (int i = 0; i < attValuesCount; i++)
                attValues.Add(reader.ReadString());
            // After a round trip this holds a string array, not the list type the sender may have
            // used.
            AttributeValues = attValues.ToArray();
        }
    }
}
