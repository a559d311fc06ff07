using System;
using System.Linq;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Represents the response carrying the maximum supported package version.
    /// </summary>
    public class MaxPackageVersionSupportedResponseMessage : INetworkMessage
    {
        public byte Version;
        public int MaxPackageVersion;

        /// <summary>
        /// Serializes this instance to a stream.
        /// </summary>
        public void Serialize ( PlasticBinaryWriter writer )
        {
            MethodVersion.Serialize( writer, Version );
            // Written as a four-byte Int32 right after the version, matching ReadInt32 below.
            writer.WriteInt32( MaxPackageVersion );
        }

        /// <summary>
        /// Deserializes this instance from a stream.
        /// </summary>
        public void Deserialize ( PlasticBinaryReader reader )
        {
            // The version is read with the zero-only check, so Serialize should leave Version at
            // its default 0 for this to read back.
            Version = MethodVersion.DeserializeCheckVersionZero( reader );
            MaxPackageVersion = reader.ReadInt32();
        }
    }
}
