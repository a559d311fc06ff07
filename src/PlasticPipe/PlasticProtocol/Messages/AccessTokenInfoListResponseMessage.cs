/*
 * Carries a list of AccessTokenInfo entries as a network message. A version byte comes first, then
 * the list body. SecurityHandlerMessagesSerialization owns the body layout on both the write and
 * the read side.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class AccessTokenInfoListResponseMessage : INetworkMessage
    {
        public byte Version;
        public List<AccessTokenInfo> AccessTokenInfoList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SecurityHandlerMessagesSerialization.SerializeAccessTokenInfoList(
                AccessTokenInfoList, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version is read before the list, which leaves the stream positioned at the list
            // body.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            AccessTokenInfoList = SecurityHandlerMessagesSerialization.
                DeserializeAccessTokenInfoList(reader);
        }
    }
}
