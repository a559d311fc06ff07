/*
 * A response that carries the list of values known for an attribute. It writes the version header,
 * an Int32 count and then each value as a string, and Deserialize rebuilds them into a string
 * array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using PlasticPipe.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

using Codice.CM.Common.Serialization;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ValuesForAttributeResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public IList AttributeValues;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt(AttributeValues.Count);
            // The foreach casts each element to string, so a non-string entry throws
            // InvalidCastException. AttributeValues must not be null.
            foreach (string item in AttributeValues)
            {
                writer.WriteString(item);
            }
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            int size = reader.ReadInt32();

            if (size < 0)
                throw new InvalidDataException("Invalid attribute value count: " + size);

            List<string> values = new List<string>();
            for (int i = 0; i < size; i++)
            {
                values.Add(reader.ReadString());
            }
            // AttributeValues becomes a fixed-size string[], so calling Add or Remove on the
            // resulting IList throws NotSupportedException.
            AttributeValues = values.ToArray();
        }
    }
}
