/*
 * Appends names to a names file and reports the byte offset where each one starts, which is the
 * value the readers take back. Each write obtains an append writer, writes its strings and
 * commits. Any exception rolls the append back and is rethrown.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers.Names
{
    public static class NameWriter
    {
        /// <summary>
        /// Offsets are returned in input order, so offsets[i] belongs to names[i]; empty strings
        /// are written like any other name, not turned into -1.
        /// </summary>
        public static List<long> Write(List<string> names, LockedStorageFile file)
        {
            Codice.CM.Common.Serialization.PlasticBinaryWriter writer = file.AcquireBinaryWriterForAppend();

            try
            {
                List<long> offsets = new List<long>(names.Count);
                foreach (string name in names)
                {
                    offsets.Add(WriteName(name, writer));
                }

                file.CommitForAppend(writer);

                return offsets;
            }
            catch
            {
                file.RollbackForAppend(writer);
                throw;
            }
        }

        /// <summary>
        /// Writes only the names that are not already keys in the cache. It adds them to the cache
        /// only after the commit succeeds, so a failed write leaves the cache unchanged. Offsets
        /// are stored as uint.
        /// </summary>
        public static void Write(
            HashSet<string> names,
            LockedStorageFile file,
            ThreadSafeBidirectionalCache<string, uint> namesCache)
        {
            List<NameOffsetEntry> offsets = new List<NameOffsetEntry>(names.Count);
            HashSet<string> newNames = new HashSet<string>(names.Count);

            foreach (string name in names)
            {
                if (namesCache.ContainsDirectKey(name))
                    continue;

                newNames.Add(name);
            }

            Codice.CM.Common.Serialization.PlasticBinaryWriter writer = file.AcquireBinaryWriterForAppend();

            try
            {
                foreach (string name in newNames)
                {
                    uint offset = (uint)WriteName(name, writer);
                    offsets.Add(new NameOffsetEntry(name, offset));
                }

                file.CommitForAppend(writer);
            }
            catch
            {
                file.RollbackForAppend(writer);
                throw;
            }

            foreach (NameOffsetEntry item in offsets)
            {
                namesCache.Set(item.Name, item.Offset);
            }
        }

        /// <summary>
        /// A null or empty name returns -1 without writing anything, which matches the readers
        /// treating -1 as the empty string.
        /// </summary>
        public static long Write(string name, LockedStorageFile file)
        {
            if (string.IsNullOrEmpty(name))
                return -1;

            Codice.CM.Common.Serialization.PlasticBinaryWriter writer = file.AcquireBinaryWriterForAppend();

            try
            {
                long result = WriteName(name, writer);

                file.CommitForAppend(writer);

                return result;
            }
            catch
            {
                file.RollbackForAppend(writer);
                throw;
            }
        }

        static long WriteName(string name, Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            // The position before the write is the offset at which the string starts.
            long result = writer.Position;
            writer.WriteString(name);
            return result;
        }

        readonly struct NameOffsetEntry
        {
            internal readonly string Name;
            internal readonly uint Offset;

            internal NameOffsetEntry(string name, uint offset)
            {
                Name = name;
                Offset = offset;
            }
        }
    }
}
