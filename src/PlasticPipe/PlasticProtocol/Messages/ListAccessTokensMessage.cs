/*
 * Carries the access token listing options as a single byte, sent only from version 1 on; a
 * version 0 message holds just the version.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ListAccessTokensMessage : INetworkMessage
    {
        public byte Version = 1;

        public ListAccessTokensOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version == 0)
            {
                return;
            }

            // The enum is narrowed to one byte here and widened back when read.
            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            // For version 0 no options byte follows, so Options keeps its default value.
            if (Version == 0)
            {
                return;
            }

            Options = (ListAccessTokensOptions)reader.ReadByte();
        }
    }
}
