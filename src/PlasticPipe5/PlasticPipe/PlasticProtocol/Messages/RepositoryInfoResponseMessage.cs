/*
 * Returns one RepositoryInfo behind a version byte and delegates its layout to
 * ObjectSerialization.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class RepositoryInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepositoryInfo RepInfo;
        public Exception Exception;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeRepositoryInfo(RepInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            // RepInfo is read right after the version byte, matching Serialize, and is replaced by
            // whatever the deserializer returns.
            RepInfo = ObjectSerialization.DeserializeRepositoryInfo(reader);
        }
    }
}
