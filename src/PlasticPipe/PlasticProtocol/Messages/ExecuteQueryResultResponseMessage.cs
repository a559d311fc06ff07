/*
 * Returns a query's DataSet as a versioned response. After the version, the whole DataSet is
 * handed to DataSetSerializer, and Deserialize uses the matching DataSetSerializer call to rebuild
 * it.
 */
using System.Data;

using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ExecuteQueryResultResponseMessage : INetworkMessage
    {
        public DataSet QueryResult;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            DataSetSerializer.SerializeDataSet(QueryResult, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            QueryResult = DataSetSerializer.DeserializeDataSet(reader);
        }

        public byte Version = 0;
    }
}
