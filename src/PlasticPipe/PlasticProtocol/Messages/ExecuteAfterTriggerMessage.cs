/*
 * Carries a single Guid after the version byte. It is written and read through the
 * SerializedObjectManager GUID helpers, so both sides share one encoding.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ExecuteAfterTriggerMessage : INetworkMessage
    {
        public byte Version;
        public Guid GUID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            SerializedObjectManager.SerializeGUID(
                GUID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The Guid is read only after the version, matching the write order.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            GUID = SerializedObjectManager.DeserializeGUID(
                reader);
        }
    }
}
