/*
 * Sends an SEID array after the version byte, leaving the array's encoding to the security
 * serializer in both directions.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SEIDArrayMessage : INetworkMessage
    {
        /// <summary>
        /// Version has no initializer, so it is 0 unless set; the array's layout does not depend on
        /// it here.
        /// </summary>
        public byte Version;
        public SEID[] SEIDArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedSecurityObjectManager.SerializeSEIDArray(
                SEIDArray, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            SEIDArray = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);
        }
    }
}
