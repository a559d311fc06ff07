/*
 * Returns an array of RepositoryInfo behind a version byte. The array's layout is handled entirely
 * by RepositoryHandlerMessagesSerialization in both directions.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class RepositoryListInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepositoryInfo[] RepInfoArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            RepositoryHandlerMessagesSerialization.
                SerializeRepositoryInfoArray(RepInfoArray, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            // This uses the array helper from RepositoryHandlerMessagesSerialization rather than
            // ObjectSerialization, so both sides must pair the same helper.
            RepInfoArray = RepositoryHandlerMessagesSerialization.
                DeserializeRepositoryInfoArray(reader);
        }
    }
}
