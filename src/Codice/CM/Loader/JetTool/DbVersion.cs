/*
 * Reads the database info file and either prints its DB version, reports that the version already
 * matches, or writes the new version through InfoFileSerializer.UpdateVersion.
 */
using System;

using static Codice.CM.Server.SilentActiveAlertChannel;

using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetTool
{
    static class DbVersion
    {
        internal static void Update(string dbInfoPath, short version)
        {
            LockedStorageFile info = LockedStorageFile.Build(
                dbInfoPath, 1, SilentActiveAlertTopic.Instance);

            InfoData data = InfoFileSerializer.Read(info);

            // A version of -1 means "query only": nothing is written.
            if (version == -1)
            {
                Console.WriteLine("The current DB version is: {0}", data.DbVersion);
                return;
            }

            // Skips the write when the stored version already equals the target.
            if (data.DbVersion == version)
            {
                Console.WriteLine("The current DB version match with the target version: {0}", version);
                return;
            }

            InfoFileSerializer.UpdateVersion(version, info);

            Console.WriteLine("The DB version was updated to: {0}", version);
        }
    }
}
