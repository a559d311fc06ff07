/*
 * Carries a list of SecuredPathInfo as a version byte followed by a body. The whole body layout is
 * left to SecurityHandlerMessagesSerialization on both the write and the read side.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SecuredPathInfoListResponseMessage : INetworkMessage
    {
        public byte Version;
        /// <summary>
        /// The field is typed as IList, so whatever list the deserializer returns is stored by
        /// reference.
        /// </summary>
        public IList<SecuredPathInfo> SecPathInfoList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SecurityHandlerMessagesSerialization.SerializeSecuredPathInfoList(
                SecPathInfoList, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            SecPathInfoList = SecurityHandlerMessagesSerialization.
                DeserializeSecuredPathInfoList(reader);
        }
    }
}
