using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Request to create a repository by name. Version 1 adds the repository type; a version 0
    /// sender implies a VCS repository.
    /// </summary>
    public class CreateRepositoryMessage : INetworkMessage
    {
        public byte Version = 1;

        public string RepName;

        public RepositoryType Type = RepositoryType.VCS;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Read back in the same position by Deserialize.
            writer.WriteString(RepName);

            if (Version < 1)
                return;

            writer.WriteByte((byte)Type);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepName = reader.ReadString();

            if (Version < 1)
            {
                Type = RepositoryType.VCS;
                return;
            }

            Type = (RepositoryType)reader.ReadByte();
        }
    }
}
