/*
 * Returns several query results of possibly different kinds in one versioned response. Serialize
 * writes a count and then each result along with its matching entry in QueryResultTypes.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class QueryResultArrayResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Unlike the other messages here, Version has no initializer; it is 0 by default until
        /// Deserialize assigns the received value.
        /// </summary>
        public byte Version;

        public object[] QueryResults;
        public EnumQueryObjectType[] QueryResultTypes;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt(QueryResults.Length);
            // QueryResultTypes is indexed in parallel with QueryResults, so it must hold at least
            // as many entries.
            for (int ix = 0; ix < QueryResults.Length; ix++)
            {
                QuerySerialization.SerializeQueryResult(
                    QueryResults[ix], writer, QueryResultTypes[ix]);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            // Deserialize rebuilds only QueryResults; each item comes from DeserializeQueryResult,
            // which is given just the reader.
            int numResults = reader.ReadInt32();
            List<object> results = new List<object>();
            for (int ix = 0; ix < numResults; ix++)
            {
                results.Add(QuerySerialization.DeserializeQueryResult(reader));
            }
            QueryResults = results.ToArray();
        }
    }
}
