/*
 * Carries a repository database name and a repository name as a versioned request. Serialize
 * writes the version byte and then both strings, and Deserialize reads them back in that same
 * order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class AddRepositoryMessage : INetworkMessage
    {
        public byte Version = 0;

        public string RepositoryDb;
        public string RepName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteString(RepositoryDb);
            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepositoryDb = reader.ReadString();
            RepName = reader.ReadString();
        }
    }
}
