/*
 * Request carrying a transaction id: Serialize writes the method version, then a max response
 * version byte when the version is at least 1, then the GUID, and Deserialize must read them in
 * that same order.
 */
using System;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetPushedFilesMessage : INetworkMessage
    {
        internal byte Version = 1;
        internal byte MaxResponseVersion = 2;
        internal Guid TransactionId;

        /// <summary>
        /// Serializes this instance to a stream.
        /// </summary>
        public void Serialize ( PlasticBinaryWriter writer )
        {
            MethodVersion.Serialize( writer, Version );
            if ( Version >= 1 )
                writer.WriteByte( MaxResponseVersion );
            SerializedObjectManager.SerializeGUID( TransactionId, writer );
        }

        /// <summary>
        /// Deserializes this instance from a stream.
        /// </summary>
        public void Deserialize ( PlasticBinaryReader reader )
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne( reader );
            // A version-0 message has no byte here, so the field becomes 1, not the default of 2
            // used when sending.
            MaxResponseVersion = Version >= 1 ? reader.ReadByte() : ( byte ) 1;
            TransactionId = SerializedObjectManager.DeserializeGUID( reader );
        }
    }
}
