/*
 * Sends a repository id after the version byte, and reads them back in that same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetLastTreesSecurityModifiedTimeMessage : INetworkMessage
    {
        /// <summary>
        /// Version has no initializer, so it is 0 unless the caller sets it.
        /// </summary>
        public byte Version;
        public RepId RepId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }
}
