/*
 * Adds and removes rows in the mappings file, each tying a workspace revision id to a revision id
 * in a target repository, and keeps an optional cache in step. All rows of one batch share one
 * target record, found by value in the target repositories file or appended to it. Each row stores
 * that record's byte offset. Deleting marks rows with -1 in place and evicts their ids from the
 * cache.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    /// <summary>
    /// Records which revision of which repository holds the data of each workspace revision.
    /// </summary>
    internal static class BlobMappingWriter
    {
        internal static void Write(
            string targetServer,
            RepId targetRepId,
            List<WorkspaceUvcsBlobMapping> mappings,
            IMemoryMappedStorageFile mappingsFile,
            LockedStorageFile targetRepositoriesFile,
            ThreadSafeCache<int, UvcsBlob> cache)
        {
            // An empty batch returns before the target file is read or extended.
            if (mappings.Count == 0)
                return;

            RepIdSpecRow target = new RepIdSpecRow(targetServer, targetRepId);
            int targetOffset = GetOrWriteTarget(target, targetRepositoriesFile);

            BlobMappingRow[] rows = new BlobMappingRow[mappings.Count];
            for (int i = 0; i < mappings.Count; i++)
            {
                rows[i].WorkspaceRevId = mappings[i].WorkspaceRevId;
                rows[i].VcsRevId = mappings[i].VcsRevId;
                rows[i].VcsTargetRepOffset = targetOffset;
            }

            // Rows are appended before the cache is filled, so if the append throws, the cache
            // gets no entries for them.
            RowFile<BlobMappingRow>.Append(rows, mappingsFile);

            if (cache == null)
                return;

            foreach (BlobMappingRow row in rows)
                cache.Set(row.WorkspaceRevId, new UvcsBlob(target, row.VcsRevId));
        }

        /// <summary>
        /// A deleted mapping keeps its place with a WorkspaceRevId of -1.
        /// </summary>
        internal static void Delete(
            HashSet<int> workspaceRevIds, IMemoryMappedStorageFile mappingsFile, ThreadSafeCache<int, UvcsBlob> cache)
        {
            // The condition matches ids in the set, the next lambda leaves out rows already marked
            // -1, and the last marks each match. Ids absent from the file change nothing there,
            // but every id in the set is still removed from the cache below.
            RowFile<BlobMappingRow>.Update(
                new PredicateCondition<BlobMappingRow>((ref BlobMappingRow r) => workspaceRevIds.Contains(r.WorkspaceRevId)),
                mappingsFile,
                (ref BlobMappingRow r) => r.WorkspaceRevId != -1,
                (ref BlobMappingRow r) => r.WorkspaceRevId = -1);

            if (cache == null)
                return;

            foreach (int workspaceRevId in workspaceRevIds)
                cache.Remove(workspaceRevId);
        }

        /// <summary>
        /// Reads every record on each call and compares them ordinally by server and RepId. A new
        /// record goes at the end of the file, so the position taken before writing is the key
        /// ReadRepIdSpecByOffsets will later give it. If the write fails, the append is rolled back
        /// and the error rethrown.
        /// </summary>
        static int GetOrWriteTarget(RepIdSpecRow target, LockedStorageFile targetRepositoriesFile)
        {
            foreach (KeyValuePair<int, RepIdSpecRow> existing in
                BlobMappingReader.ReadRepIdSpecByOffsets(targetRepositoriesFile))
            {
                if (existing.Value.Equals(target))
                    return existing.Key;
            }

            PlasticBinaryWriter writer = targetRepositoriesFile.AcquireBinaryWriterForAppend();
            try
            {
                int offset = (int)writer.GetInnerStream().Position;

                writer.WriteString(target.Server ?? string.Empty);
                writer.WriteUInt32(target.RepId.Id);
                writer.WriteUInt32(target.RepId.DeprecatedModuleId);

                targetRepositoriesFile.CommitForAppend(writer);
                return offset;
            }
            catch
            {
                targetRepositoriesFile.RollbackForAppend(writer);
                throw;
            }
        }
    }
}
