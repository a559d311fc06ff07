/*
 * Wraps one check-in result in a versioned response. Serialization of the result itself is handed
 * to the shared check-in helper, with the version byte written and read first.
 */
using System;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Tree;
using PlasticPipe5.Codice.CM.Interfaces;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class CheckInResultResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public CheckInResult CheckInResult;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ItemHandlerMessagesSerialization.Checkin.SerializeCheckInResult(
                CheckInResult, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            CheckInResult =
                ItemHandlerMessagesSerialization.Checkin.DeserializeCheckInResult(reader);
        }
    }
}
