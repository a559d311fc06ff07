/*
 * Maps object ids to guids for a repository by scanning the rows of ten object files, and filters
 * that scan by guid or by id. Three internal methods share ReadGuidTable and differ only in which
 * side they key and filter on. The two others each read one file with a find condition instead of
 * a full scan. ReadIfExists adapts each reader and row type to a common id-guid pair, and
 * ReadMoveRealizations does the same for the one file of a different file type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Transactions;

namespace DatalayerFs.DataQueries
{
    /// <summary>
    /// The guid table of a repository: the object id and guid of every row that carries both,
    /// read from the object files themselves (object ids are unique across the files of a
    /// repository). A file that does not exist yet adds nothing.
    /// </summary>
    internal static class GuidTableQuery
    {
        internal static Dictionary<Guid, long> GetGuidTableIndexedByGuid(
            uint orgId, RepId repId, List<Guid> guids, StorageFiles storageFiles)
        {
            // A set gives constant-time lookups for each row; a guid that is absent from every
            // file is simply missing from the result.
            HashSet<Guid> wanted = new HashSet<Guid>(guids);
            Dictionary<Guid, long> result = new Dictionary<Guid, long>();

            foreach (KeyValuePair<long, Guid> entry in ReadGuidTable(orgId, repId, storageFiles))
            {
                if (wanted.Contains(entry.Value))
                    result[entry.Value] = entry.Key;
            }

            return result;
        }

        internal static Dictionary<Guid, long> GetGuidTableIndexedByGuid(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            Dictionary<Guid, long> result = new Dictionary<Guid, long>();

            // The same scan with no filter, so every row of every existing file ends up in the
            // dictionary, keyed by guid.
            foreach (KeyValuePair<long, Guid> entry in ReadGuidTable(orgId, repId, storageFiles))
                result[entry.Value] = entry.Key;

            return result;
        }

        internal static Dictionary<long, Guid> GetGuidTableIndexedById(
            uint orgId, RepId repId, List<long> ids, StorageFiles storageFiles)
        {
            HashSet<long> wanted = new HashSet<long>(ids);
            Dictionary<long, Guid> result = new Dictionary<long, Guid>();

            foreach (KeyValuePair<long, Guid> entry in ReadGuidTable(orgId, repId, storageFiles))
            {
                // An id that isn't found gives no entry, so callers must check for each id they
                // need.
                if (wanted.Contains(entry.Key))
                    result[entry.Key] = entry.Value;
            }

            return result;
        }

        /// <summary>
        /// Items live only in the items file; an explicit transaction holds no item rows.
        /// </summary>
        internal static Dictionary<long, Guid> GetItemGuidsIndexedById(
            uint orgId, RepId repId, long[] itemIds, StorageFiles storageFiles,
            ExplicitTransactions transactions, Guid trId)
        {
            // Reads only the items file with an id condition instead of scanning all files; the
            // file comes from GetRepositoryItemsFile, not from the TryGet form that the full scan
            // uses.
            return ItemReader.Read(
                    new FindByItemIds(itemIds),
                    storageFiles.GetRepositoryItemsFile(orgId, repId))
                .ToDictionary(row => (long)row.Id, row => ItemRow.GetGuid(ref row));
        }

        internal static Dictionary<long, Guid> GetRevisionGuidsIndexedById(
            uint orgId, RepId repId, long[] revIds, StorageFiles storageFiles)
        {
            return RevisionReader.Read(
                    new FindByRevisionIds(new HashSet<int>(revIds.Select(id => (int)id))),
                    storageFiles.GetRepositoryRevisionsDataFile(orgId, repId))
                .ToDictionary(row => (long)row.Id, row => RevisionRow.GetGuid(ref row));
        }

        static IEnumerable<KeyValuePair<long, Guid>> ReadGuidTable(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            // Each ReadIfExists call runs its reader at once, while the chain is built, so every
            // existing file is read before the first pair is used; only the mapping to pairs is
            // deferred.
            return ReadIfExists(storageFiles.TryGetRepositoryChangesetsFile(orgId, repId),
                    ChangesetReader.ReadAll, row => Entry(row.Id, ChangesetRow.GetGuid(ref row)))
                .Concat(ReadIfExists(storageFiles.TryGetRepositoryBranchesFile(orgId, repId),
                    BranchReader.ReadAll, row => Entry(row.Id, BranchRow.GetGuid(ref row))))
                .Concat(ReadIfExists(storageFiles.TryGetRepositoryLabelsFile(orgId, repId),
                    LabelReader.ReadAll, row => Entry(row.Id, LabelRow.GetGuid(ref row))))
                .Concat(ReadIfExists(storageFiles.TryGetRepositoryItemsFile(orgId, repId),
                    ItemReader.ReadAll, row => Entry(row.Id, ItemRow.GetGuid(ref row))))
                .Concat(ReadIfExists(storageFiles.TryGetRepositoryRevisionsDataFile(orgId, repId),
                    RevisionReader.ReadAll, row => Entry(row.Id, RevisionRow.GetGuid(ref row))))
                .Concat(ReadIfExists(storageFiles.TryGetRepositoryAttributesFile(orgId, repId),
                    AttributeReader.ReadAll, row => Entry(row.Id, AttributeRow.GetGuid(ref row))))
                .Concat(ReadIfExists(storageFiles.TryGetRepositoryAttributeRealizationsFile(orgId, repId),
                    AttributeRealizationReader.ReadAll, row => Entry(row.Id, AttributeRealizationRow.GetGuid(ref row))))
                .Concat(ReadIfExists(storageFiles.TryGetRepositoryLinksFile(orgId, repId),
                    LinkReader.ReadAll, row => Entry(row.Id, LinkRow.GetGuid(ref row))))
                .Concat(ReadIfExists(storageFiles.TryGetRepositoryLinkRealizationsFile(orgId, repId),
                    LinkRealizationReader.ReadAll, row => Entry(row.Id, LinkRealizationRow.GetGuid(ref row))))
                .Concat(ReadMoveRealizations(storageFiles.TryGetRepositoryMoveRealizationsFile(orgId, repId)));
        }

        static IEnumerable<KeyValuePair<long, Guid>> ReadMoveRealizations(LockedStorageFile file)
        {
            // Move realizations come from a LockedStorageFile, so they can't go through
            // ReadIfExists; their guid is built from the row's Guid field with the Guid
            // constructor.
            if (file == null)
                return Enumerable.Empty<KeyValuePair<long, Guid>>();

            return MoveRealizationReader.ReadAll(file)
                .Select(row => Entry(row.Id, new Guid(row.Guid)));
        }

        static IEnumerable<KeyValuePair<long, Guid>> ReadIfExists<T>(
            IMemoryMappedStorageFile file,
            Func<IMemoryMappedStorageFile, List<T>> readAll,
            Func<T, KeyValuePair<long, Guid>> toEntry)
        {
            // Null stands for a file that hasn't been created yet.
            if (file == null)
                return Enumerable.Empty<KeyValuePair<long, Guid>>();

            return readAll(file).Select(toEntry);
        }

        static KeyValuePair<long, Guid> Entry(long id, Guid guid)
        {
            return new KeyValuePair<long, Guid>(id, guid);
        }
    }
}
