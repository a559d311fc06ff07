/*
 * A request that names revisions whose data should come from a cache handler. It holds a
 * repository, a LongArray of revision ids, an array of data types and a ULongArray of segments.
 * Serialize writes the version, the repository info, RevIds, an Int32 count with one byte per
 * type, and then Segments. Deserialize reads these in the same order and keeps the version it
 * reads.
 */
using System;
using System.Collections.Generic;
using System.IO;

using PlasticPipe.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectsDataFromCacheHandlerMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepositoryInfo RepInfo;
        public LongArray RevIds;
        public EnumDataType[] Types;
        public ULongArray Segments;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeRepositoryInfo(RepInfo, writer);
            RevIds.Serialize(writer);

            // With three types, the wire holds the count 3 followed by three single bytes. Every
            // EnumDataType value must fit in a byte, and Types must not be null.
            writer.WriteInt(Types.Length);
            for (int i = 0; i < Types.Length; ++i)
                writer.WriteByte((byte)Types[i]);

            Segments.Serialize(writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepInfo = ObjectSerialization.DeserializeRepositoryInfo(reader);

            // Each array is constructed with a null argument and then filled by its own
            // Deserialize, which reads the layout its Serialize wrote.
            RevIds = new LongArray(null);
            RevIds.Deserialize(reader);

            int typesCount = reader.ReadInt32();
            // A negative count is treated as corrupt input and stops decoding before any type is
            // read. The type bytes themselves are cast without range checks.
            if (typesCount < 0)
                throw new InvalidDataException("Invalid data type count: " + typesCount);

            List<EnumDataType> types = new List<EnumDataType>();
            for (int i = 0; i < typesCount; ++i)
                types.Add((EnumDataType)reader.ReadByte());
            this.Types = types.ToArray();

            Segments = new ULongArray(null);
            Segments.Deserialize(reader);
        }
    }
}
