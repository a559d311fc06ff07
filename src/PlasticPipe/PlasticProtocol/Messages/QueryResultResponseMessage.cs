/*
 * Returns one query result as a versioned response. QueryResultType tells QuerySerialization how
 * to write the object, and it is passed alongside the value.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class QueryResultResponseMessage : INetworkMessage
    {
        public object QueryResult;
        public EnumQueryObjectType QueryResultType;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            QuerySerialization.SerializeQueryResult(QueryResult, writer, QueryResultType);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            // The reader side passes no type, and QueryResultType is left unassigned here.
            QueryResult = QuerySerialization.DeserializeQueryResult(reader);
        }

        public byte Version = 0;
    }
}
