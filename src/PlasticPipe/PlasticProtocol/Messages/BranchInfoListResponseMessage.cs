/*
 * Uses the same wire format as BranchInfoArrayResponseMessage but exposes the branches as a
 * List<BranchInfo>. Serialize copies the list into an array before encoding, so BranchInfoList
 * must be non-null. Deserialize wraps the decoded array in a new list that the caller is free to
 * grow.
 */
using System;

using PlasticPipe.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

using Codice.CM.Common.Serialization;
using Codice.CM.Common;
using System.Collections.Generic;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class BranchInfoListResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public List<BranchInfo> BranchInfoList;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeBranchInfoArray(BranchInfoList.ToArray(), writer, false);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            BranchInfoList = new List<BranchInfo>(ObjectSerialization.DeserializeBranchInfoArray(reader));
        }
    }
}
