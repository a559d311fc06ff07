/*
 * Names a repository whose connection is to be checked. The payload is a version byte followed by
 * the repository name string, read back in that order.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class CheckConnectionToRepositoryMessage : INetworkMessage
    {
        public byte Version = 0;

        public string RepName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteString(RepName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepName = reader.ReadString();
        }
    }
}
