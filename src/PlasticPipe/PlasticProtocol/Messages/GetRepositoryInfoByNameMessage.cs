/*
 * Wraps a repository name in a versioned message. The only payload after the version byte is that
 * one string, which is read back from the same position.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetRepositoryInfoByNameMessage : INetworkMessage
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
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepName = reader.ReadString();
        }
    }
}
