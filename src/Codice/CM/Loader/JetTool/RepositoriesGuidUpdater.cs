/*
 * Gives every repository a newly generated guid and writes it both into the shared
 * repositories.dat list and into each repository's own repository.dat. Update rewrites the list
 * first and collects the new guid for each RepId. Only then does it patch each rep_ directory with
 * the matching guid, so both files end up agreeing. Each rewrite streams the old file into a
 * ".new" copy, moves the original aside with a ".bkp" suffix, and moves the copy into its place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Codice.CM.Common;
using static Codice.CM.Server.SilentActiveAlertChannel;
using DatalayerFs;

namespace Codice.CM.Loader.JetTool
{
    internal static class RepositoriesGuidUpdater
    {
        private const string NEW_EXTENSION = ".new";
        private const string BACKUP_EXTENSION = ".bkp";
        private const string REPOSITORIES_FILE = "repositories.dat";
        private const string REPOSITORY_FILE = "repository.dat";
        private const string REPOSITORIES_DIR = "repositories";
        private const string REPOSITORY_DIR_PREFIX = "rep_";

        /// <summary>
        /// The list lives under basePath/repositories, while each repository directory is expected
        /// directly under basePath.
        /// </summary>
        internal static void Update(string basePath)
        {
            string dataFilePath = Path.Combine(basePath, REPOSITORIES_DIR, REPOSITORIES_FILE);

            Dictionary<RepId, Guid> guids = UpdateGuidsInRepositories(dataFilePath);

            foreach (RepId key in guids.Keys)
            {
                UpdateGuidInRepository(key, guids[key], basePath);
            }
        }

        private static Dictionary<RepId, Guid> UpdateGuidsInRepositories(string repositoriesFile)
        {
            string newDataFile = repositoriesFile + NEW_EXTENSION;
            Dictionary<RepId, Guid> guids = new Dictionary<RepId, Guid>();

            using (BinaryReader reader = new BinaryReader(File.OpenRead(repositoriesFile)))
            using (BinaryWriter writer = new BinaryWriter(new FileStream(newDataFile, FileMode.Create, FileAccess.Write, FileShare.None)))
            {
                writer.Write(reader.ReadInt16());
                writer.Write(reader.ReadInt64());

                // After the Int16 and Int64 header is copied, each record is two UInt32 forming
                // the RepId, a UInt32 and an Int32 copied verbatim, a 16-byte guid that is
                // replaced, and the name string.
                while (reader.BaseStream.Position != reader.BaseStream.Length)
                {
                    RepId repId = new RepId(reader.ReadUInt32(), reader.ReadUInt32());
                    writer.Write(repId.Id);
                    writer.Write(repId.DeprecatedModuleId);
                    writer.Write(reader.ReadUInt32());
                    writer.Write(reader.ReadInt32());

                    reader.ReadBytes(16); // ignore old guid

                    Guid guid = Guid.NewGuid();
                    // A RepId that appears twice makes Add throw inside the using blocks, which
                    // leaves the original file in place and a partial ".new" file behind.
                    guids.Add(repId, guid);

                    writer.Write(guid.ToByteArray());
                    writer.Write(reader.ReadString()); // reponame
                }
            }

            // File.Move throws if a ".bkp" file already exists, so a repeated run stops here with
            // the new copy written but not moved in.
            File.Move(repositoriesFile, repositoriesFile + BACKUP_EXTENSION);
            File.Move(newDataFile, repositoriesFile);

            return guids;
        }

        private static void UpdateGuidInRepository(RepId repId, Guid guid, string basePath)
        {
            string dataFilePath = Path.Combine(basePath, REPOSITORY_DIR_PREFIX + repId.ToString(), REPOSITORY_FILE);

            string newDataFile = dataFilePath + NEW_EXTENSION;

            using (BinaryReader reader = new BinaryReader(File.OpenRead(dataFilePath)))
            using (BinaryWriter writer = new BinaryWriter(new FileStream(newDataFile, FileMode.Create, FileAccess.Write, FileShare.None)))
            {
                writer.Write(reader.ReadInt16());
                writer.Write(reader.ReadInt64());

                // The stored id pair is discarded and rewritten from repId, so this file carries
                // the same identifiers as its entry in the list.
                reader.ReadUInt32();
                writer.Write(repId.Id);

                reader.ReadUInt32();
                writer.Write(repId.DeprecatedModuleId);

                writer.Write(reader.ReadUInt32());
                writer.Write(reader.ReadInt32());

                reader.ReadBytes(16); // ignore old guid

                // The output is written to repository.dat.new and then replaces the original.
                writer.Write(guid.ToByteArray());
                writer.Write(reader.ReadString()); // reponame
            }

            // A failure on one repository ends Update, and later repositories keep their old guids
            // even though repositories.dat already holds the new ones.
            File.Move(dataFilePath, dataFilePath + BACKUP_EXTENSION);
            File.Move(newDataFile, dataFilePath);
        }
    }
}
