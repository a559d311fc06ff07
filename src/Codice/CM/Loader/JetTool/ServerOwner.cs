/*
 * Changes the owner id stored in a repository info file and prints the old and new values.
 */
using System;

using Codice.CM.Common.Serialization;
using Codice.CM.Server;

using DatalayerFs;
using DatalayerFs.Serializers;

using SilentActiveAlertTopic = Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic;

namespace Codice.CM.Loader.JetTool
{
    internal static class ServerOwner
    {
        internal static void Update(string infoFilePath, int ownerId)
        {
            LockedStorageFile file = LockedStorageFile.Build(
                infoFilePath,
                1,
                SilentActiveAlertTopic.Instance);

            InfoData infoData = InfoFileSerializer.Read(file);

            // The old id must be captured before UpdateOwner rewrites the file, since the message
            // reports it.
            int oldOwnerId = infoData.OwnerId;

            InfoFileSerializer.UpdateOwner(ownerId, file);

            Console.WriteLine(
                $"Update repositories owner id from {oldOwnerId} to {ownerId} at '{infoFilePath}'");
        }
    }
}
