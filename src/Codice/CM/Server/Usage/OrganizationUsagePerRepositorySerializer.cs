/*
 * Turns an organization's per-repository usage into bytes and back. The caller supplies the
 * BinaryWriter for writing, or the raw buffer and its used length for reading. Serialize writes
 * the header fields and then passes each entry to SerializeRepositoryUsage. Deserialize checks the
 * version and rebuilds the list through DeserializeRepositoryUsage. The two entry methods must
 * keep exactly the same field order and widths, since nothing in the stream marks where a field
 * begins.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;

namespace Codice.CM.Server.Usage
{
    /// <summary>
    /// Reads and writes the usage per repository in a versioned binary format: the version byte,
    /// the organization totals, the entry count and then each entry. Readers stop after the
    /// counted entries, so trailing bytes left by a longer earlier file are ignored.
    /// </summary>
    internal static class OrganizationUsagePerRepositorySerializer
    {
        /// <summary>
        /// CurrentVersion goes first so Deserialize can refuse data in another layout; the writer
        /// is not disposed here and stays open for the caller.
        /// </summary>
        internal static void Serialize(OrganizationUsagePerRepository usage, BinaryWriter writer)
        {
            writer.Write(CurrentVersion);

            writer.Write(usage.RepositoriesDatabaseSize);
            writer.Write(usage.NoRepositoryRelatedSentBytes);
            writer.Write(usage.NoRepositoryRelatedReceivedBytes);
            writer.Write(usage.NoRepositoryRelatedIgnoredSentBytes);
            writer.Write(usage.NoRepositoryRelatedIgnoredReceivedBytes);

            // A null list is written as a count of zero, so it reads back as an empty list rather
            // than null.
            List<RepositoryUsage> entries = usage.RepositoryUsages ?? new List<RepositoryUsage>();

            // The count is an Int32, so it takes 4 bytes, and it is read back with ReadInt32.
            writer.Write(entries.Count);

            foreach (RepositoryUsage entry in entries)
                SerializeRepositoryUsage(entry, writer);
        }

        /// <summary>
        /// Only the first length bytes of data are read. No bytes yield an empty usage.
        /// </summary>
        internal static OrganizationUsagePerRepository Deserialize(byte[] data, int length)
        {
            OrganizationUsagePerRepository result = new OrganizationUsagePerRepository();

            // This check runs before the stream is built, because ReadByte on an empty stream
            // would throw EndOfStreamException.
            if (length == 0)
                return result;

            // The read-only stream covers only data[0..length), so bytes past length are never
            // seen; a truncated buffer makes a later Read call throw EndOfStreamException.
            using (MemoryStream stream = new MemoryStream(data, 0, length, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                byte version = reader.ReadByte();

                // Any other version byte throws instead of guessing at a layout.
                if (version != CurrentVersion)
                {
                    throw new Exception(string.Format(
                        "The organization usage per repository version '{0}' is not valid", version));
                }

                result.RepositoriesDatabaseSize = reader.ReadUInt64();
                result.NoRepositoryRelatedSentBytes = reader.ReadUInt64();
                result.NoRepositoryRelatedReceivedBytes = reader.ReadUInt64();
                result.NoRepositoryRelatedIgnoredSentBytes = reader.ReadUInt64();
                result.NoRepositoryRelatedIgnoredReceivedBytes = reader.ReadUInt64();

                int count = reader.ReadInt32();

                // The capacity comes straight from the stored count; a negative count makes the
                // List constructor throw ArgumentOutOfRangeException.
                result.RepositoryUsages = new List<RepositoryUsage>(count);

                for (int i = 0; i < count; i++)
                    result.RepositoryUsages.Add(DeserializeRepositoryUsage(reader));
            }

            return result;
        }

        static void SerializeRepositoryUsage(RepositoryUsage entry, BinaryWriter writer)
        {
            writer.Write(entry.RepId.Id);
            writer.Write(entry.RepId.DeprecatedModuleId);
            writer.Write(entry.RepositoryType);
            writer.Write(entry.Status);
            // Guid.ToByteArray yields 16 bytes, which matches ReadBytes(16) on the read side.
            writer.Write(entry.GetProjectId().ToByteArray());

            writer.Write(entry.DatabaseSize);
            writer.Write(entry.DataSize);

            writer.Write(entry.ObjectsCount);
            writer.Write(entry.RevisionsCount);
            writer.Write(entry.BranchesCount);
            writer.Write(entry.ChangesetsCount);
            writer.Write(entry.FilesOver100MBCount);

            writer.Write(entry.ReceivedBytes);
            writer.Write(entry.SentBytes);
            writer.Write(entry.IgnoredReceivedBytes);
            writer.Write(entry.IgnoredSentBytes);

            writer.Write(entry.CheckinsCount);
            writer.Write(entry.PullsCount);
            writer.Write(entry.PushesCount);
            writer.Write(entry.DiffsCount);
            writer.Write(entry.MergesCount);
            writer.Write(entry.BranchExplorersCount);
            writer.Write(entry.DeletedChangesetsCount);
        }

        /// <summary>
        /// Reads 122 bytes per entry: 4 + 4 + 1 + 1 + 16 for identity, 2 × 8 for sizes, 5 × 4 for
        /// object counts, 4 × 8 for traffic and 7 × 4 for activity counts.
        /// </summary>
        static RepositoryUsage DeserializeRepositoryUsage(BinaryReader reader)
        {
            RepositoryUsage entry = new RepositoryUsage();

            uint id = reader.ReadUInt32();
            uint moduleId = reader.ReadUInt32();
            entry.RepId = new RepId(id, moduleId);
            entry.RepositoryType = reader.ReadByte();
            entry.Status = reader.ReadByte();
            // new Guid(byte[]) needs exactly 16 bytes; if the stream ends early, ReadBytes returns
            // fewer and the constructor throws ArgumentException.
            entry.SetProjectId(new Guid(reader.ReadBytes(16)));

            entry.DatabaseSize = reader.ReadUInt64();
            entry.DataSize = reader.ReadUInt64();

            entry.ObjectsCount = reader.ReadUInt32();
            entry.RevisionsCount = reader.ReadUInt32();
            entry.BranchesCount = reader.ReadUInt32();
            entry.ChangesetsCount = reader.ReadUInt32();
            entry.FilesOver100MBCount = reader.ReadUInt32();

            entry.ReceivedBytes = reader.ReadUInt64();
            entry.SentBytes = reader.ReadUInt64();
            entry.IgnoredReceivedBytes = reader.ReadUInt64();
            entry.IgnoredSentBytes = reader.ReadUInt64();

            entry.CheckinsCount = reader.ReadUInt32();
            entry.PullsCount = reader.ReadUInt32();
            entry.PushesCount = reader.ReadUInt32();
            entry.DiffsCount = reader.ReadUInt32();
            entry.MergesCount = reader.ReadUInt32();
            entry.BranchExplorersCount = reader.ReadUInt32();
            entry.DeletedChangesetsCount = reader.ReadUInt32();

            return entry;
        }

        /// <summary>
        /// Readers accept only this value, so any change to the header or entry layout needs a new
        /// value here.
        /// </summary>
        const byte CurrentVersion = 1;
    }
}
