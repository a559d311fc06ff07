/*
 * Writes a version-0 header followed by one Int32 for the maximum package version, and reads both
 * back in that order.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class MaxPackageVersionSupportedResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public int MaxPackageVersion;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt32(MaxPackageVersion);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // The Int32 comes straight after the header, so its reader and writer must stay in
            // step.
            MaxPackageVersion = reader.ReadInt32();
        }
    }
}
