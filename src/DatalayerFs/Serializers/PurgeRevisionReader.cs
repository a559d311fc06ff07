/*
 * Reads the revisions that purges selected and sums them into per-key counts and byte totals. Each
 * stats method reads the matching live rows and builds a key for each one. Add then creates or
 * bumps a mutable Stats entry for that key, so each row is counted once under its key.
 */
using System;
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads PurgeRevisionRow rows (the revisions a purge selected) and sums them up.
    /// </summary>
    internal static class PurgeRevisionReader
    {
        /// <summary>
        /// Record structs compare by value, so rows with the same purge and extension offset share
        /// one entry.
        /// </summary>
        internal readonly record struct FileTypeKey(Guid PurgeId, uint ExtensionOffset);

        internal readonly record struct ItemKey(long PathOffset, uint ExtensionOffset);

        /// <summary>
        /// A class, so Add can change an entry that is already in the dictionary without storing it
        /// back.
        /// </summary>
        internal class Stats
        {
            internal int NumRevisions;
            internal long StorageSizeInBytes;
        }

        internal static List<PurgeRevisionRow> ReadAll(IFindCondition<PurgeRevisionRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<PurgeRevisionRow>.Read(condition, file, IsLive);
        }

        internal static HashSet<int> ReadAllRevisionIds(IFindCondition<PurgeRevisionRow> condition, IMemoryMappedStorageFile file)
        {
            // A set, so a revision id that appears in several rows is returned once.
            HashSet<int> result = new HashSet<int>();
            foreach (PurgeRevisionRow row in ReadAll(condition, file))
                result.Add(row.RevisionId);
            return result;
        }

        /// <summary>
        /// Revisions and bytes per purge and file extension.
        /// </summary>
        internal static Dictionary<FileTypeKey, Stats> ReadFileTypeStats(
            IFindCondition<PurgeRevisionRow> condition, IMemoryMappedStorageFile file)
        {
            Dictionary<FileTypeKey, Stats> result = new Dictionary<FileTypeKey, Stats>();

            foreach (PurgeRevisionRow row in ReadAll(condition, file))
            {
                // The foreach variable cannot be passed by ref, so it is copied to a local for
                // GetPurgeId.
                PurgeRevisionRow current = row;
                Add(result, new FileTypeKey(PurgeRevisionRow.GetPurgeId(ref current), row.ExtensionOffset), row);
            }

            return result;
        }

        /// <summary>
        /// Revisions and bytes per item path and file extension.
        /// </summary>
        internal static Dictionary<ItemKey, Stats> ReadItemStats(
            IFindCondition<PurgeRevisionRow> condition, IMemoryMappedStorageFile file)
        {
            Dictionary<ItemKey, Stats> result = new Dictionary<ItemKey, Stats>();

            foreach (PurgeRevisionRow row in ReadAll(condition, file))
                Add(result, new ItemKey(row.PathOffset, row.ExtensionOffset), row);

            return result;
        }

        static void Add<TKey>(Dictionary<TKey, Stats> stats, TKey key, PurgeRevisionRow row)
        {
            Stats current;
            if (!stats.TryGetValue(key, out current))
            {
                current = new Stats();
                stats.Add(key, current);
            }

            // For example, three rows under one key with sizes 10, 20 and 30 give NumRevisions 3
            // and StorageSizeInBytes 60.
            current.NumRevisions++;
            current.StorageSizeInBytes += row.StorageSize;
        }

        internal static bool IsLive(ref PurgeRevisionRow row)
        {
            return row.RevisionId != -1;
        }
    }
}
