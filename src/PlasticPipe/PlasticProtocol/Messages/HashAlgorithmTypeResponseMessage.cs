/*
 * Sends a hash algorithm type as a version byte followed by the algorithm as a single byte, read
 * back in the same order.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.Utils;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class HashAlgorithmTypeResponseMessage : INetworkMessage
    {
        public byte Version;
        public HashAlgorithmType HashAlgorithm;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // The enum is narrowed to one byte, so only values up to 255 round-trip intact.
            writer.WriteByte((byte)HashAlgorithm);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            HashAlgorithm = (HashAlgorithmType)reader.ReadByte();
        }
    }
}
