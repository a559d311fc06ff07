/*
 * Carries a request for the full trigger list behind a one-byte version that decides the wire
 * layout. From version 2 on it adds the repository type and the highest response version the
 * caller accepts. Older versions send only the version byte, and Deserialize fills both fields
 * from it.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetFullTriggerListMessage : INetworkMessage
    {
        public byte Version = 2;
        public RepositoryType RepositoryType = RepositoryType.VCS;
        public byte MaxResponseVersion = 2;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version < 2)
                return;

            writer.WriteByte((byte)RepositoryType);
            writer.WriteByte(MaxResponseVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(
                reader,
                0,
                2);

            if (Version < 2)
            {
                RepositoryType = RepositoryType.VCS;
                // A version 1 request gets MaxResponseVersion 1, so the reply stays within what
                // the requester can read.
                MaxResponseVersion = Version;
                return;
            }

            RepositoryType = (RepositoryType)reader.ReadByte();
            MaxResponseVersion = reader.ReadByte();
        }
    }
}
