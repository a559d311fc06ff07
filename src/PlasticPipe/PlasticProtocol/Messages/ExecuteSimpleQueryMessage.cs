/*
 * Sends one query against one repository, with the same header as the multi-query message: a
 * version byte and, from version 2, the maximum response version. Then come the repository id and
 * the query.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ExecuteSimpleQueryMessage : INetworkMessage
    {
        internal byte Version = 2;
        internal byte MaxResponseVersion = 6;

        internal RepId RepId;
        internal Query Query;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // The message version is handed to the query serializer, so both sides must agree on
            // it for the query's layout to match.
            QuerySerialization.SerializeQuery(Query, writer, Version);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            MaxResponseVersion = Version >= 2 ?
                reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Query = QuerySerialization.DeserializeQuery(reader, Version);
        }
    }
}
