/*
 * A response that carries an array of BranchInfo: the version header, then the array as
 * ObjectSerialization.SerializeBranchInfoArray encodes it with its flag set to false, decoded by
 * DeserializeBranchInfoArray. BranchInfoListResponseMessage makes the same calls, so the two share
 * one wire format.
 */
using System;

using PlasticPipe.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

using Codice.CM.Common.Serialization;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class BranchInfoArrayResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public BranchInfo[] BranchInfoArray;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeBranchInfoArray(BranchInfoArray, writer, false);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            BranchInfoArray = ObjectSerialization.DeserializeBranchInfoArray(reader);
        }
    }
}
