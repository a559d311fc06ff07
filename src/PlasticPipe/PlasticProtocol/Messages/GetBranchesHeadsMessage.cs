/*
 * Request for branch heads, made of a repository id and a BranchesFilter. The version byte and
 * RepId go through static helpers, while the filter is written and read by a per-message
 * SerializedSyncObjectManager instance. Field order on the wire is version, RepId, filter, and
 * reading accepts only version 0.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchesHeadsMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public BranchesFilter Filter;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            serializedSyncObjectManager.SerializeBranchesFilter(Filter, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Filter = serializedSyncObjectManager.
                DeserializeBranchesFilter(reader);
        }

      /// <summary>
      /// This instance helper is created with each message object and is used by both Serialize and
      /// Deserialize for the filter, unlike the static calls used for the RepId.
      /// </summary>
      SerializedSyncObjectManager serializedSyncObjectManager =
         new SerializedSyncObjectManager();
   }
}
