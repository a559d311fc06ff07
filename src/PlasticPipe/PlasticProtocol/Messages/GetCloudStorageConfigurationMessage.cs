/*
 * A request for a repository's cloud storage configuration. It carries the version header and a
 * RepId, and it holds the id as a RepId where the sibling messages here use a long. Deserialize
 * reads the header through MethodVersion.DeserializeCheckVersionZero rather than
 * MethodVersion.Deserialize, and keeps the result in Version.
 */
using System;

using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetCloudStorageConfigurationMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(reader);
        }
    }
}
