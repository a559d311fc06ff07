/*
 * A response that carries one BranchInfo after the version header. It is encoded with
 * ObjectSerialization's single-branch helpers rather than the array ones, so its bytes cannot be
 * read as the array or list response.
 */
using System;

using PlasticPipe.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

using Codice.CM.Common.Serialization;
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class BranchInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public BranchInfo BranchInfo;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
        }
    }
}
