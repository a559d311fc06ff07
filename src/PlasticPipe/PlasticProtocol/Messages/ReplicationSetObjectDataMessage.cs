/*
 * Sends a data packet for an object GUID in a repository, plus a CheckDataExists flag. Version 1
 * is the default, and it puts the flag on the wire after the data. For version 0 streams, the flag
 * defaults to true and becomes false when the call context identifies a server.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicationSetObjectDataMessage : INetworkMessage
    {
        public byte Version = 1;
        public Guid Guid;
        public RepId RepId;
        public DataPacket Data;
        public bool CheckDataExists;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
    
            SerializedObjectManager.SerializeGUID(Guid, writer);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The size is cast to int for both the length prefix and the byte count, so one packet
            // is limited to the Int32 range.
            writer.WriteInt32((int)Data.GetSize());
            writer.WriteBytes(Data.GetBuffer(), 0, (int)Data.GetSize());
            writer.WriteBool(CheckDataExists);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            Guid = SerializedObjectManager.DeserializeGUID(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // A new packet is created on each read and filled straight from the stream.
            Data = new DataPacket();
            Data.InitFromReader(reader);

            // Only version 1 streams carry the trailing bool, so it is read for that version
            // alone.
            if (Version == 1)
            {
                CheckDataExists = reader.ReadBoolean();
                return;
            }

            // Version 0 fallback: check whether the data already exists unless the caller is a
            // server.
            CheckDataExists = true;
            if (!CmCallContext.Current.IsInitializedWithOrganization())
                return;

            // A machine name starting with "Server:" on an organization-initialized context turns
            // the check off. The same rule decides RequestSource in GetStatusMessage.
            if (CmCallContext.Current.GetMachineName().StartsWith(
                    "Server:"))
            {
                CheckDataExists = false;
            }
        }
    }
}
