/*
 * Request looking up the SEID for a name, with a flag telling whether the name is a group or a
 * user.
 */
using Codice.CM.Common.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{

    public class GetSEIDFromNameMessage : INetworkMessage
    {
        public byte Version;
        public string Name;
        public bool IsGroup;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(Name);
            writer.WriteBool(IsGroup);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Name = reader.ReadString();
            // IsGroup follows Name on the wire, so it is read second.
            IsGroup = reader.ReadBoolean();
        }
    }
}
