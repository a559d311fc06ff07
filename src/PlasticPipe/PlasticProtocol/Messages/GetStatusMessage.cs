/*
 * Asks for a status by GUID and records whether the request came from a client or a server.
 * Version 1, the default for new messages, writes the source as an Int16. A version 0 stream has
 * no source field, so Deserialize works it out from the current call context instead.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetStatusMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1, so a newly built message sends the Source field unless the caller lowers
        /// the version.
        /// </summary>
        public byte Version = 1;

        public Guid Guid;
        public ReplicationStatus.RequestSource Source;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(Guid, writer);
            writer.WriteInt16((short)Source);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            Guid = SerializedObjectManager.DeserializeGUID(reader);
            // Only a version 1 stream contains the Int16 source, so reading it for version 0 would
            // consume bytes that are not there.
            if (Version == 1)
            {
                Source = (ReplicationStatus.RequestSource)reader.ReadInt16();
                return;
            }

            // Version 0 fallback: the source is Client unless the call context has an organization
            // and the machine name shows otherwise.
            Source = ReplicationStatus.RequestSource.Client;
            if (!CmCallContext.Current.IsInitializedWithOrganization())
                return;

            // A machine name that starts with "Server:" marks the caller as a server. For example,
            // a machine name of "Server:x" yields RequestSource.Server.
            if (CmCallContext.Current.GetMachineName().StartsWith(
                    "Server:"))
            {
                Source = ReplicationStatus.RequestSource.Server;
            }
        }
    }
}
