/*
 * Request searching security members by a pattern that may be absent.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetSecurityMembersFromPattern : INetworkMessage
    {
        public byte Version;
        public string Pattern;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A presence flag precedes the string, so a null Pattern is sent as just false with no
            // string after it.
            writer.WriteBool(Pattern != null);
            if (Pattern != null)
                writer.WriteString(Pattern);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // When the flag is false, nothing more is read and Pattern keeps its current value,
            // which is null on a new instance.
            if (reader.ReadBoolean())
                Pattern = reader.ReadString();
        }
    }
}
