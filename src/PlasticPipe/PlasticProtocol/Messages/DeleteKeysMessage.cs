/*
 * Carries a request to delete a list of 128-bit keys in one organization and namespace for one
 * user. The binary layout is the method version, the maximum response version byte, the
 * organization, the namespace name, the key list and then the user's SEID. Deserialize has to read
 * the fields in exactly the order Serialize writes them, or every later field is misread.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteKeysMessage : INetworkMessage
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
            writer.WriteByte(MaxResponseVersion);

            // Null strings are written as empty strings, so after a round trip they come back as
            // "" rather than null.
            writer.WriteString(Organization == null ?
                string.Empty : Organization);
            writer.WriteString(NamespaceName == null ?
                string.Empty : NamespaceName);

            SerializeKeysList.Serialize(Keys, writer);

            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            MaxResponseVersion = reader.ReadByte();

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            Keys = SerializeKeysList.Deserialize(reader);

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
