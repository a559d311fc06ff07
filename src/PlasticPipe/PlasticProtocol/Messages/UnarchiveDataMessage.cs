/*
 * Sends the repository id and an array of revision ids after the version byte. The array's layout,
 * including how its length is encoded, is left to the LongArray helpers, which Deserialize calls
 * at the same position.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class UnarchiveDataMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            LongArray.Serialize(RevIds, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            RevIds = LongArray.Deserialize(reader);
        }

        internal byte Version;
        internal RepId RepId;
        internal long[] RevIds;
    }
}
