/*
 * Sends a list of changeset infos as a versioned message. On the way out the list is copied into
 * an array for the shared array serializer. On the way in, the array it returns is wrapped in a
 * new List.
 */
using System;
using System.Collections.Generic;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class ChangesetInfoListResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public List<ChangesetInfo> ChangesetsInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The array form is needed because the shared serializer takes an array and not a
            // List.
            ObjectSerialization.SerializeChangesetInfoArray(
                ChangesetsInfo.ToArray(),
                writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            ChangesetsInfo = new List<ChangesetInfo>(
                ObjectSerialization.DeserializeChangesetInfoArray(reader));
        }
    }
}
