/*
 * Appends RepositoryRow records and edits them in place through RowFile. Every edit passes
 * RepositoryReader.IsLive, so rows already removed, whose Id is RepId.Invalid.Id, are skipped.
 * Removal keeps a row's slot instead of deleting it.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes and edits RepositoryRow rows in an organization's repositories file.
    /// </summary>
    internal static class RepositoryWriter
    {
        internal static void Write(ref RepositoryRow row, IMemoryMappedStorageFile file)
        {
            RowFile<RepositoryRow>.Append(ref row, file);
        }

        internal static void WriteRepositories(List<RepositoryRow> rows, IMemoryMappedStorageFile file)
        {
            // Returns before Append, so an empty batch never reaches RowFile.
            if (rows.Count == 0)
                return;

            RowFile<RepositoryRow>.Append(rows, file);
        }

        /// <summary>
        /// Removes the matching rows (they keep their place with RepId.Invalid as id) and returns
        /// them as they were.
        /// </summary>
        internal static List<RepositoryRow> Remove(IFindCondition<RepositoryRow> condition, IMemoryMappedStorageFile file)
        {
            List<RepositoryRow> result = new List<RepositoryRow>();

            RowFile<RepositoryRow>.Update(condition, file, RepositoryReader.IsLive, (ref RepositoryRow r) =>
            {
                // Added before the edit: the row is a struct, so the list keeps the values it had
                // before removal.
                result.Add(r);
                // With this Id, IsLive reports the row as removed from now on.
                r.Id = RepId.Invalid.Id;
                r.DeprecatedModuleId = RepId.Invalid.DeprecatedModuleId;
            });

            return result;
        }

        internal static void UpdateState(
            IFindCondition<RepositoryRow> condition, RepositoryState state, long timestamp, IMemoryMappedStorageFile file)
        {
            RowFile<RepositoryRow>.Update(condition, file, RepositoryReader.IsLive, (ref RepositoryRow r) =>
            {
                // The enum is stored as one byte.
                r.State = (byte)state;
                r.TimeStamp = timestamp;
            });
        }

        internal static void UpdateHierarchy(
            IFindCondition<RepositoryRow> condition,
            uint newParentId,
            uint newParentDeprecatedModuleId,
            uint newNameOffset,
            IMemoryMappedStorageFile file)
        {
            RowFile<RepositoryRow>.Update(condition, file, RepositoryReader.IsLive, (ref RepositoryRow r) =>
            {
                r.ParentId = newParentId;
                r.ParentDeprecatedModuleId = newParentDeprecatedModuleId;
                r.NameOffset = newNameOffset;
            });
        }

        internal static void UpdateOwner(IFindCondition<RepositoryRow> condition, int ownerId, IMemoryMappedStorageFile file)
        {
            RowFile<RepositoryRow>.Update(condition, file, RepositoryReader.IsLive,
                (ref RepositoryRow r) => r.OwnerId = ownerId);
        }

        /// <summary>
        /// Gives each repository (and each module parent) its new id.
        /// </summary>
        internal static void UpdateRepIdsForCollabMigration(
            Dictionary<uint, uint> repIdTranslation, IMemoryMappedStorageFile file)
        {
            // A null condition: every live row is visited.
            RowFile<RepositoryRow>.Update(null, file, RepositoryReader.IsLive, (ref RepositoryRow r) =>
            {
                uint newId;
                // Id and ParentId are translated independently, and ids absent from the map stay
                // as they are; with 5 mapped to 12, a row with Id 5 and ParentId 3 becomes Id 12,
                // ParentId 3, and a child with ParentId 5 gets ParentId 12.
                if (repIdTranslation.TryGetValue(r.Id, out newId))
                    r.Id = newId;

                if (repIdTranslation.TryGetValue(r.ParentId, out newId))
                    r.ParentId = newId;
            });
        }
    }
}
