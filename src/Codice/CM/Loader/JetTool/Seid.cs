/*
 * Lists, searches and edits seid rows held in seids.dat files. Rows are read back to back until
 * the storage size is reached, each being an Int32 id, two booleans (group, then active) and a
 * string. The update commands load every row, swap the one matching row for a rebuilt copy and
 * rewrite the whole file through a reset, which commits or rolls back as a unit. Duplicate search
 * can target one file, one repository, or a data sources folder plus every repository found under
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using DatalayerFs;
using DatalayerFs.Serializers;

using SilentActiveAlertTopic = Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic;

namespace Codice.CM.Loader.JetTool
{
    internal static class Seid
    {
        internal static void List(string seidFilePath)
        {
            List<SeidRow> seids = ReadSeids(BuildFileFromPath(seidFilePath));

            Console.WriteLine("{0,-10}\tIsActive\tIsGroup\tData", "Id");

            foreach (SeidRow seid in seids)
                Console.WriteLine("{0,10}\t{1,-8}\t{2,-7}\t{3}", seid.Id, seid.IsActive, seid.IsGroup, seid.Data);
        }

        internal static void FindDuplicated(string basePath)
        {
            string fullBasePath = Path.GetFullPath(basePath);

            // A path naming an existing file is searched directly, ahead of the repository and
            // data-sources checks.
            if (File.Exists(fullBasePath))
            {
                FindDuplicatedOnFile(fullBasePath);
                return;
            }

            // A repository folder keeps its seids under security/seids.dat.
            if (RepositoryBasePath.IsRepositoryPath(fullBasePath))
            {
                FindDuplicatedOnFile(GetRepositorySeidsFilePath(fullBasePath));
                return;
            }

            // data sources path
            FindDuplicatedOnFile(GetRepositoriesSeidsFilePath(fullBasePath));

            // Anything else is treated as a data-sources folder: its repositories/seids.dat gets
            // searched first, then each repository's own file.
            List<string> repositories = RepositoryBasePath.GetRepositoryPathsFromBasePath(
                fullBasePath);

            if (repositories.Count == 0)
            {
                Console.Write("No repository found on '{0}'", fullBasePath);
                return;
            }

            foreach (string repBasePath in repositories)
            {
                FindDuplicatedOnFile(GetRepositorySeidsFilePath(repBasePath));
            }
        }

        internal static void UpdateSeidData(
            string seidFilePath, int seidId, string newSeidData)
        {
            LockedStorageFile file = BuildFileFromPath(seidFilePath);
            List<SeidRow> seids = ReadSeids(file);

            // Only the first row with this id gets changed; later rows carrying the same id keep
            // their values.
            int rowPosition = seids.FindIndex(
                r => r.Id == seidId);

            if (rowPosition == -1)
                throw new Exception($"Seid ID {seidId} not found");

            SeidRow oldSeid = seids[rowPosition];
            // The id, group flag and active flag carry over, so only the data string differs.
            seids[rowPosition] = new SeidRow(
                oldSeid.Id, newSeidData, oldSeid.IsGroup, oldSeid.IsActive);

            // The whole list goes back, so the row count and the order of rows stay unchanged.
            WriteSeids(file, seids);

            Console.WriteLine(
                $"Udpated seid ID {oldSeid.Id} from '{oldSeid.Data}' to '{newSeidData}'");
        }

        internal static void UpdateSeidActive(
            string seidFilePath, int seidId, bool bIsActive)
        {
            LockedStorageFile file = BuildFileFromPath(seidFilePath);
            List<SeidRow> seids = ReadSeids(file);

            int rowPosition = seids.FindIndex(
                r => r.Id == seidId);

            if (rowPosition == -1)
                throw new Exception($"Seid ID {seidId} not found");

            SeidRow oldSeid = seids[rowPosition];
            seids[rowPosition] = new SeidRow(
                oldSeid.Id, oldSeid.Data, oldSeid.IsGroup, bIsActive);

            WriteSeids(file, seids);

            Console.WriteLine(
                $"Udpated seid ID {oldSeid.Id} from '{oldSeid.IsActive}' to '{bIsActive}'");
        }

        internal static List<SeidRow> ReadSeids(LockedStorageFile file)
        {
            long storageSize;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out storageSize);

            try
            {
                List<SeidRow> seids = new List<SeidRow>();
                // Rows vary in length because of the string, so the loop keeps reading until the
                // reader position reaches the storage size.
                while (reader.Position < storageSize)
                {
                    seids.Add(ReadRow(reader));
                }
                return seids;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        internal static void WriteSeids(
            LockedStorageFile file, List<SeidRow> seids)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForReset();
            try
            {
                foreach (SeidRow seid in seids)
                {
                    // Fields are written in the same order ReadRow reads them: id, group flag,
                    // active flag, data.
                    writer.WriteInt32(seid.Id);
                    writer.WriteBool(seid.IsGroup);
                    writer.WriteBool(seid.IsActive);
                    writer.WriteString(seid.Data);
                }
                // The writer is committed only once every row has been written; any failure rolls
                // the reset back and rethrows.
                file.CommitForReset(writer, true);
            }
            catch
            {
                file.RollbackForReset(writer);
                throw;
            }
        }

        static void FindDuplicatedOnFile(string seidsFilePath)
        {
            Console.WriteLine("* LOOKING FOR DUPLICATED SEIDS ON '" + seidsFilePath + "'");

            LockedStorageFile file = BuildFileFromPath(seidsFilePath);

            long storageSize;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out storageSize);

            try
            {
                // Rows are keyed by their data string, so two rows count as duplicates when their
                // data matches, regardless of id.
                Dictionary<string, RowWithOffset<SeidRow>> seidsRows =
                    new Dictionary<string, RowWithOffset<SeidRow>>();

                bool bDuplicated = false;

                while (reader.Position < storageSize)
                {
                    long rowOffset = reader.Position;
                    SeidRow seid = ReadRow(reader);
                    RowWithOffset<SeidRow> existingRow;

                    // Later duplicates are always reported against the first row stored for that
                    // data, since the dictionary keeps only that one.
                    if (seidsRows.TryGetValue(seid.Data, out existingRow))
                    {
                        bDuplicated = true;
                        Console.WriteLine("    Duplicated seid " + seid.Data + ":");
                        Console.WriteLine("      at {0} - id:{1}, isActive:{2}, isGroup:{3}",
                            existingRow.Offset,
                            existingRow.Row.Id,
                            existingRow.Row.IsActive,
                            existingRow.Row.IsGroup);
                        Console.WriteLine("      at {0} - id:{1}, isActive:{2}, " +
                            "isGroup:{3}",
                            rowOffset,
                            seid.Id,
                            seid.IsActive,
                            seid.IsGroup);

                        // The duplicate is not stored, so a third copy is also reported against
                        // the first one.
                        continue;
                    }

                    seidsRows.Add(seid.Data,
                        new RowWithOffset<SeidRow>
                        { Offset = rowOffset, Row = seid });
                }

                if (bDuplicated)
                    return;

                Console.WriteLine("    No duplicated found");
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        static SeidRow ReadRow(PlasticBinaryReader reader)
        {
            SeidRow ret = new SeidRow();
            ret.Id = reader.ReadInt32();
            ret.IsGroup = reader.ReadBoolean();
            ret.IsActive = reader.ReadBoolean();
            ret.Data = reader.ReadString();

            return ret;
        }

        static string GetRepositoriesSeidsFilePath(string basePath)
        {
            return Path.Combine(
                basePath,
                "repositories",
                "seids.dat");
        }

        static string GetRepositorySeidsFilePath(string repBasePath)
        {
            return Path.Combine(repBasePath, "security", "seids.dat");
        }

        /// <summary>
        /// Every seid file is opened through the same locked storage wrapper, using a fixed
        /// argument of 1 and the silent alert topic.
        /// </summary>
        static LockedStorageFile BuildFileFromPath(string seidsFilePath)
        {
            return LockedStorageFile.Build(
                seidsFilePath,
                1,
                SilentActiveAlertTopic.Instance);
        }
    }
}
