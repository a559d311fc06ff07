/*
 * Writes an organization's per-user usage as a one-byte format version, a four-byte entry count,
 * that many usage records, and then the user names in the same order. Versions 1 to 4 are read
 * back. Versions 1 to 3 are read field by field through a BinaryReader with a per-version record
 * reader. Version 4 copies each 60-byte record straight out of the stream's buffer and then reads
 * the names with a BinaryReader placed after the records. Users[i] names UserUsages[i] in both
 * directions.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Server.Usage
{
    internal static class OrganizationUsagePerUserSerializer
    {
        internal static void Serialize(
            OrganizationUsagePerUser orgUsage, BinaryWriter writer)
        {
            writer.Write(CurrentVersion);

            if (orgUsage.UserUsages == null)
            {
                // An int zero takes the same four bytes as the count, so a reader sees zero
                // entries and stops there.
                writer.Write(0);
                return;
            }

            writer.Write((UInt32)orgUsage.UserUsages.Count);

            foreach (UserUsage entry in orgUsage.UserUsages)
            {
                SerializeUserUsage(entry, writer);
            }

            // Names follow all the records as length-prefixed strings. Users must hold as many
            // names as there are records, since the reader takes the count from the records.
            foreach (string entry in orgUsage.Users)
            {
                writer.Write(entry);
            }
        }

        internal static OrganizationUsagePerUser Deserialize(MemoryStream stream)
        {
            // GetBuffer returns the whole underlying array from index 0, whatever the stream's
            // Position, so the byte indexes below count from its start. An empty buffer gives an
            // empty result.
            byte[] data = stream.GetBuffer();

            if (data.Length == 0)
            {
                return new OrganizationUsagePerUser();
            }

            byte version = data[0];
            int currentIndex = 1;

            // Versions 1, 2 and 3 carry 5, 8 and 9 fields per record; the fields they lack stay
            // zero in the returned records.
            if (version == 1)
            {
                return DeserializeOldVersion(stream,
                    currentIndex, DeserializeUserUsageVersion1);
            }

            if (version == 2)
            {
                return DeserializeOldVersion(stream,
                    currentIndex, DeserializeUserUsageVersion2);
            }

            if (version == 3)
            {
                return DeserializeOldVersion(stream,
                    currentIndex, DeserializeUserUsageVersion3);
            }

            // Any version byte other than 1 to 4 throws.
            if (version != CurrentVersion)
            {
                throw new Exception(
                    string.Format("The organization usage per user version '{0}' is not valid", version));
            }

            return DeserializeVersion4(stream, data, currentIndex);
        }

        /// <summary>
        /// In version 4, records are read by copying memory, so this field order and the total of
        /// 60 bytes must match UserUsage's in-memory layout exactly.
        /// </summary>
        static void SerializeUserUsage(UserUsage usage, BinaryWriter writer)
        {
            writer.Write(usage.SentBytes);
            writer.Write(usage.ReceivedBytes);
            writer.Write(usage.CheckinsCount);
            writer.Write(usage.PushesCount);
            writer.Write(usage.PullsCount);
            writer.Write(usage.DiffsCount);
            writer.Write(usage.MergesCount);
            writer.Write(usage.BranchExplorersCount);
            writer.Write(usage.DeletedChangesetsCount);
            writer.Write(usage.IgnoredSentBytes);
            writer.Write(usage.IgnoredReceivedBytes);
        }

        static unsafe OrganizationUsagePerUser DeserializeVersion4(
            MemoryStream stream, byte[] data, int currentIndex)
        {
            OrganizationUsagePerUser result = new OrganizationUsagePerUser();

            uint numElements = BitConverter.ToUInt32(data, currentIndex);
            currentIndex += 4;

            if (numElements == 0)
            {
                return result;
            }

            result.UserUsages = new List<UserUsage>((int)numElements);

            fixed (byte* p = data)
            {
                UserUsage usage;
                for (int i = 0; i < numElements; ++i)
                {
                    // Reinterprets 60 bytes at currentIndex as one UserUsage, with no per-field
                    // decoding.
                    usage = *((UserUsage*)(p + currentIndex));
                    result.UserUsages.Add(usage);

                    currentIndex += 60;
                }
            }

            // Placing the stream at the byte right after the last record lets BinaryReader decode
            // the length-prefixed names that follow.
            stream.Position = currentIndex;

            BinaryReader reader = new BinaryReader(stream);
            result.Users = new List<string>((int)numElements);
            for (int i = 0; i < numElements; ++i)
            {
                result.Users.Add(reader.ReadString());
            }

            return result;
        }

        /// <summary>
        /// Starts at byte 1, right after the version, through a reader that leaves the caller's
        /// stream open. It decodes each record with the given per-version reader and then reads the
        /// names.
        /// </summary>
        static OrganizationUsagePerUser DeserializeOldVersion(
            MemoryStream stream, int startDataIndex,
            Func<BinaryReader, UserUsage> deserializeUser)
        {
            using (BinaryReader reader =
                new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                stream.Position = startDataIndex;

                OrganizationUsagePerUser result = new OrganizationUsagePerUser();

                uint numElements = reader.ReadUInt32();
                // With zero entries, the result keeps whatever UserUsages and Users the new object
                // starts with.
                if (numElements == 0)
                {
                    return result;
                }

                result.UserUsages = new List<UserUsage>((int)numElements);

                for (int i = 0; i < numElements; ++i)
                {
                    UserUsage usage = deserializeUser(reader);
                    result.UserUsages.Add(usage);
                }

                result.Users = new List<string>((int)numElements);
                for (int i = 0; i < numElements; ++i)
                {
                    result.Users.Add(reader.ReadString());
                }

                return result;
            }
        }

        static UserUsage DeserializeUserUsageVersion1(BinaryReader reader)
        {
            return new UserUsage
            {
                SentBytes = reader.ReadUInt64(),
                ReceivedBytes = reader.ReadUInt64(),
                CheckinsCount = reader.ReadUInt32(),
                PushesCount = reader.ReadUInt32(),
                PullsCount = reader.ReadUInt32()
            };
        }

        static UserUsage DeserializeUserUsageVersion2(BinaryReader reader)
        {
            return new UserUsage
            {
                SentBytes = reader.ReadUInt64(),
                ReceivedBytes = reader.ReadUInt64(),
                CheckinsCount = reader.ReadUInt32(),
                PushesCount = reader.ReadUInt32(),
                PullsCount = reader.ReadUInt32(),
                DiffsCount = reader.ReadUInt32(),
                MergesCount = reader.ReadUInt32(),
                BranchExplorersCount = reader.ReadUInt32()
            };
        }

        static UserUsage DeserializeUserUsageVersion3(BinaryReader reader)
        {
            return new UserUsage
            {
                SentBytes = reader.ReadUInt64(),
                ReceivedBytes = reader.ReadUInt64(),
                CheckinsCount = reader.ReadUInt32(),
                PushesCount = reader.ReadUInt32(),
                PullsCount = reader.ReadUInt32(),
                DiffsCount = reader.ReadUInt32(),
                MergesCount = reader.ReadUInt32(),
                BranchExplorersCount = reader.ReadUInt32(),
                DeletedChangesetsCount = reader.ReadUInt32()
            };
        }

        static byte CurrentVersion = 4;
    }
}
