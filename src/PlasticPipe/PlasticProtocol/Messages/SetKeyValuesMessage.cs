/*
 * Stores a list of value infos under a list of 128-bit keys in one organization and namespace for
 * one user. The layout is the method version, the maximum response version byte, the organization,
 * the namespace name, the key list, the value list and the user's SEID. Keys and values go out as
 * two separate count-prefixed lists, each with its own count.
 */
using System;
using System.Collections.Generic;

using Codice.Accelerator.Common;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetKeyValuesMessage : INetworkMessage
    {
        public byte Version;
        public byte MaxResponseVersion;
        public string Organization;
        public string NamespaceName;
        public List<UInt128> Keys;
        public List<ValueInfo> Values;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteByte(MaxResponseVersion);

            writer.WriteString(Organization == null ?
                string.Empty : Organization);
            writer.WriteString(NamespaceName == null ?
                string.Empty : NamespaceName);

            SerializeKeysList.Serialize(Keys, writer);
            // Values must not be null. Null entries inside it are allowed and are sent as an id of
            // 0.
            SerializeValueInfoList.Serialize(Values, writer);

            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            MaxResponseVersion = reader.ReadByte();

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            Keys = SerializeKeysList.Deserialize(reader);
            Values = SerializeValueInfoList.Deserialize(reader);

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
