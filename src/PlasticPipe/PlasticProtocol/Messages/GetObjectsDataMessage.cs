/*
 * Batch form of a single object data request: the repository id, followed by three arrays of
 * revision ids, data types and segments, each with its own length prefix. The data types are
 * written by hand as an Int32 count and one Int16 per entry. The id and segment arrays go through
 * the LongArray and ULongArray helpers.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetObjectsDataMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal long[] RevIds;
        internal EnumDataType[] Types;
        internal ulong[] Segments;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            LongArray.Serialize(RevIds, writer);

            // Types must be non-null here. An empty array writes only the zero count.
            writer.WriteInt32(Types.Length);
            for (int i = 0; i < Types.Length; i++)
                writer.WriteInt16((short)Types[i]);

            ULongArray.Serialize(Segments, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            RevIds = LongArray.Deserialize(reader);

            int types = reader.ReadInt32();

            // A negative count is rejected before the loop, and a count of zero gives an empty
            // Types array.
            if (types < 0)
                throw new InvalidDataException("Invalid data types count: " + types);

            List<EnumDataType> readTypes = new List<EnumDataType>();

            for (int i = 0; i < types; i++)
                readTypes.Add((EnumDataType)reader.ReadInt16());

            Types = readTypes.ToArray();

            Segments = ULongArray.Deserialize(reader);
        }
    }
}
