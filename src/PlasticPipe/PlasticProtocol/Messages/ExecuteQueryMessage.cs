/*
 * Sends a query string against one repository as a version byte, the repository id and the query
 * text. These are read back in the same order, with the version going through
 * DeserializeCheckVersionZero.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ExecuteQueryMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal string Query;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(Query);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Query = reader.ReadString();
        }
    }
}
