/*
 * Prints or overwrites the integer values held in a repository's sequence files. List skips any
 * file that is missing, so absent sequences print nothing. Edit writes an Int32 in place at byte
 * offset 10 through a fixed-length-field writer and leaves the rest of the file untouched.
 */
using System.IO;
using System;
using Codice.CM.Common.Serialization;

using DatalayerFs;
using Codice.CM.Server;

using SilentActiveAlertTopic = Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic;

namespace Codice.CM.Loader.JetTool
{
    internal static class Sequences
    {
        internal static void List(string repoBasePath)
        {
            string[] sequencesPath =
            {
                "object.id",
                "cset.id",
                "shelve.id",
                "acl.id",
                "secpathbranch.id"
            };

            // secpathbranch.id is not among the sequences the datalayer writes now.
            foreach (string path in sequencesPath)
            {
                // The sequence names are treated as paths relative to the repository base path.
                if (File.Exists(Path.Combine(repoBasePath, path)))
                    Console.WriteLine("{0}: {1}", path, Read(Path.Combine(repoBasePath, path)));
            }
        }

        internal static void Edit(string filePath, int value)
        {
            LockedStorageFile file = LockedStorageFile.Build(
                filePath, 1, SilentActiveAlertTopic.Instance);

            PlasticBinaryWriter writer = file.AcquireBinaryWriterForEditFixedLengthFields();
            try
            {
                // Offset 10 lies just past a 10-byte area at the start of the file, and the value
                // there gets overwritten in place.
                writer.Seek(10, SeekOrigin.Begin);
                writer.WriteInt32(value);
            }
            finally
            {
                writer.CloseFile();
            }
        }

        static int Read(string path)
        {
            LockedStorageFile file = LockedStorageFile.Build(
                path, 1, SilentActiveAlertTopic.Instance);

            long storageSize;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out storageSize);

            try
            {
                // Returns the first Int32 the acquired reader yields.
                return reader.ReadInt32();
            }
            finally
            {
                reader.Close();
            }
        }
    }
}
