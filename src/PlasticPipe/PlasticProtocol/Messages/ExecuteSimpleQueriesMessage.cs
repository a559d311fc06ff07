/*
 * Sends several queries against an array of repository ids. On the wire come a version byte, the
 * maximum response version from version 2, the id array, a query count and then each query. The
 * message version is passed to the query serializer, so each query's own layout also depends on
 * it.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ExecuteSimpleQueriesMessage : INetworkMessage
    {
        internal byte Version = 2;
        internal byte MaxResponseVersion = 6;

        internal RepId[] RepIds;
        internal Query[] Queries;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            RepIdArray.Serialize(RepIds, writer);

            writer.WriteInt32(Queries.Length);

            for (int i = 0; i < Queries.Length; i++)
                QuerySerialization.SerializeQuery(Queries[i], writer, Version);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            // Versions 0 and 1 carry no response-version byte and get 0.
            MaxResponseVersion = Version >= 2 ?
                reader.ReadByte() : (byte)0;

            RepIds = RepIdArray.Deserialize(reader);

            // A negative count is rejected with InvalidDataException before any query is read. A
            // count of zero gives an empty Queries array.
            int length = reader.ReadInt32();

            if (length < 0)
                throw new InvalidDataException("Invalid number of queries: " + length);

            List<Query> queries = new List<Query>();

            for (int i = 0; i < length; i++)
                queries.Add(QuerySerialization.DeserializeQuery(reader, Version));

            Queries = queries.ToArray();
        }
    }
}
