/*
 * Reads a data file's header version and, unless only a query was asked for, overwrites it with
 * the target version and reads it back to show what was stored.
 */
using System;
using System.IO;

using Codice.CM.Common.Serialization;

using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetTool
{
    static class FileVersion
    {
        internal static void Update(string path, short targetVersion)
        {
            short currentVersion = MemoryMappedStorageFile.GetFileVersion(path);

            // A target version of -1 only prints the current version and writes nothing.
            if (targetVersion == -1)
            {
                Console.WriteLine("The current version is: {0}", currentVersion);
                return;
            }

            if (currentVersion == targetVersion)
            {
                Console.WriteLine("The current version match with the target version: {0}", targetVersion);
                return;
            }

            Console.WriteLine("Going to update version from {0} to {1}...", currentVersion, targetVersion);

            // The file is opened write-only with FileShare.None, so any other open handle makes
            // this throw. The stream starts at position 0, where the version sits in the header.
            PlasticBinaryWriter writer = new PlasticBinaryWriter(
                new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None));

            try
            {
                FsVersion.Write(writer, targetVersion);
            }
            finally
            {
                writer.CloseFile();
            }

            // Reads the version again from disk after the writer is closed, so the printed value
            // is the one actually stored.
            currentVersion = MemoryMappedStorageFile.GetFileVersion(path);

            Console.WriteLine("The new updated version is: {0}", currentVersion);
        }
    }
}
