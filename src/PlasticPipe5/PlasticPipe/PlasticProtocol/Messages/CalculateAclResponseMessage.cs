using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Message to receive a list of Acl used to calculate security
    /// </summary>
    public class CalculateAclResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Written first on the wire and read back first, so the peer knows the format before any
        /// payload field; every message in this set keeps that order.
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// Gets or sets the acl info.
        /// </summary>
        /// <value>
        /// The acl info.
        /// </value>
        public AclInfo AclInfo;
        /// <summary>
        /// An array containing the calculated permissions
        /// </summary>
        public AclEntry[] CalculatedPermissions;
        /// <summary>
        /// Is owner
        /// </summary>
        public bool IsOwner;

        /// <summary>
        /// Serializes the message using a PlasticBinaryWriter.
        /// </summary>
        /// <param name="writer">Writer.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SecurityHandlerMessagesSerialization.SerializeAclInfo(AclInfo, writer);

            // The element count precedes the entries so the reader can size the array; a null
            // array here throws before any entry is written, while an empty one writes a count of
            // zero.
            writer.WriteInt(CalculatedPermissions.Length);

            for (int i = 0; i < CalculatedPermissions.Length; i++)
            {
                SecurityHandlerMessagesSerialization.SerializeAclEntry(CalculatedPermissions[i], writer);
            }

            // Written after the entries, so the reader only reaches it once all of them are
            // consumed.
            writer.WriteBool(IsOwner);
        }

        /// <summary>
        /// Deserializes the message from a PlasticBinaryReader.
        /// </summary>
        /// <param name="reader">Reader.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            AclInfo = SecurityHandlerMessagesSerialization.DeserializeAclInfo(reader);

            // Trusts the count from the wire; a zero count gives an empty array, not null.
            int numElements = reader.ReadInt32();

            CalculatedPermissions = new AclEntry[numElements];

            for (int i = 0; i < numElements; i++)
            {
                CalculatedPermissions[i] = 
                    SecurityHandlerMessagesSerialization.DeserializeAclEntry(reader);
            }

            IsOwner = reader.ReadBoolean();
        }
    }
}
