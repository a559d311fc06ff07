/*
 * Returns a RepositoryServerInfo behind a version byte. ObjectSerialization writes and reads its
 * fields, so this class only fixes the order: version first, then the server info.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class RepositoryServerInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepositoryServerInfo RepServerInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeRepositoryServerInfo(RepServerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepServerInfo = ObjectSerialization.DeserializeRepositoryServerInfo(reader);
        }
    }
}
