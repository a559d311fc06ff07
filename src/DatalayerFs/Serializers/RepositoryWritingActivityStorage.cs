/*
 * Keeps a binary file of repository write counts for each organization and day. GetFilePath names
 * a day's file. Write appends rows and writes the version header only when the file is new.
 * ReadAll skips that header and decodes fixed 20-byte rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One file per organization and day with the repositories written that day, under the
    /// server's storage folder: writingactivity/org_{orgId}/yyyyMMdd.dat. A file starts with its
    /// version (Int16); each flush appends its rows (Int64 timestamp, UInt32 count, UInt32 id and
    /// UInt32 deprecated module id of the repository).
    /// </summary>
    public static class RepositoryWritingActivityStorage
    {
        public static string GetFilePath(uint orgId, DateTime utcDate)
        {
            // The day is formatted with the invariant culture, so file names don't vary with the
            // machine's locale.
            return Path.Combine(GetOrganizationFolder(orgId),
                utcDate.ToString(DAY_FORMAT, CultureInfo.InvariantCulture) + FILE_EXTENSION);
        }

        public static List<string> GetWritingActivityFiles(uint orgId)
        {
            string folder = GetOrganizationFolder(orgId);

            // An organization that never wrote has no folder, which reads as no files rather than
            // an exception from Directory.GetFiles.
            if (!Directory.Exists(folder))
                return new List<string>();

            return new List<string>(Directory.GetFiles(folder, "*" + FILE_EXTENSION));
        }

        public static void Write(RepositoryWritingActivityRow[] rows, string filePath)
        {
            // Creates the organization folder on first use; it does nothing when the folder
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            using (FileStream stream = new FileStream(
                filePath, FileMode.Append, FileAccess.Write, FileShare.Read))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // Append mode opens at the end, so a zero length means a new or empty file that
                // still needs its version.
                if (stream.Length == 0)
                    writer.Write(RepositoryWritingActivityRow.VERSION);

                foreach (RepositoryWritingActivityRow row in rows)
                {
                    writer.Write(row.Timestamp);
                    writer.Write(row.Count);
                    writer.Write(row.RepId.Id);
                    writer.Write(row.RepId.DeprecatedModuleId);
                }
            }
        }

        /// <summary>
        /// Every row of the file; a missing file reads as no activity.
        /// </summary>
        public static List<RepositoryWritingActivityRow> ReadAll(string filePath)
        {
            List<RepositoryWritingActivityRow> result = new List<RepositoryWritingActivityRow>();

            if (!File.Exists(filePath))
                return result;

            using (FileStream stream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Too short to hold even the version: no rows.
                if (stream.Length < sizeof(short))
                    return result;

                // The version is not checked; every file is read with the same row layout.
                reader.ReadInt16();

                // Only whole 20-byte rows are read: a 47-byte file has 45 bytes after the version,
                // which gives two rows, and the last 5 bytes are left unread.
                while (stream.Length - stream.Position >= ROW_SIZE)
                {
                    RepositoryWritingActivityRow row = new RepositoryWritingActivityRow();
                    row.Timestamp = reader.ReadInt64();
                    row.Count = reader.ReadUInt32();
                    row.RepId = new RepId(reader.ReadUInt32(), reader.ReadUInt32());
                    result.Add(row);
                }
            }

            return result;
        }

        static string GetOrganizationFolder(uint orgId)
        {
            return Path.Combine(
                ServerPath.GetStorageFolder(), FOLDER_NAME, "org_" + orgId);
        }

        const string FOLDER_NAME = "writingactivity";
        const string DAY_FORMAT = "yyyyMMdd";
        const string FILE_EXTENSION = ".dat";
        /// <summary>
        /// Int64 timestamp plus UInt32 count, id and module id: 8 + 3 × 4 = 20 bytes.
        /// </summary>
        const int ROW_SIZE = sizeof(long) + 3 * sizeof(uint);
    }
}
