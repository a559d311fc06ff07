/*
 * Requests the value infos stored under a list of 128-bit keys in one organization and namespace
 * for one user. Serialize writes the method version, the organization, the namespace name, the key
 * list and the user's SEID. Deserialize reads back the same fields in the same order.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetKeyValuesMessage : INetworkMessage
    {
        public byte Version;
        public byte MaxResponseVersion;
        public string Organization;
        public string NamespaceName;
        public List<UInt128> Keys;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(Organization == null ?
                string.Empty : Organization);
            writer.WriteString(NamespaceName == null ?
                string.Empty : NamespaceName);
                
            // Keys must not be null, because the shared key writer reads its Count first. An empty
            // list is sent as a count of 0.
            SerializeKeysList.Serialize(Keys, writer);
            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            Keys = SerializeKeysList.Deserialize(reader);

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
