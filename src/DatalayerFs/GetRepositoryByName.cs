/*
 * Resolves a repository row by name within an organization for one requested state: available,
 * deleted or moved. A plain name is matched by the offset of that name in the organization's names
 * file. A module name is split into parts, and each distinct part's offset is looked up once. The
 * repositories file is then walked from the root, each part matched as a child of the row found
 * for the previous part. The available lookup follows a single path, while the deleted and moved
 * lookups let ancestors be in other states and keep several candidate paths.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Data;
using Codice.CM.Common;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs
{
    internal static class GetRepositoryByName
    {
        /// <summary>
        /// Each of the three entry points only fixes the requested state, and each returns
        /// RepositoryRow.Empty when nothing matches.
        /// </summary>
        internal static RepositoryRow ForAvailableRepository(
            uint orgId,
            string name,
            StorageFiles storageFiles)
        {
            return GetRepositoryByNameAndState(
                orgId, name, RepositoryState.Available, storageFiles);
        }

        internal static RepositoryRow ForDeletedRepository(
            uint orgId,
            string name,
            StorageFiles storageFiles)
        {
            return GetRepositoryByNameAndState(
                orgId, name, RepositoryState.Deleted, storageFiles);
        }

        internal static RepositoryRow ForMovedRepository(
            uint orgId,
            string name,
            StorageFiles storageFiles)
        {
            return GetRepositoryByNameAndState(
                orgId, name, RepositoryState.Moved, storageFiles);
        }

        static RepositoryRow GetRepositoryByNameAndState(
            uint orgId,
            string name,
            RepositoryState state,
            StorageFiles storageFiles)
        {
            // Non-module names are resolved directly by name offset; module names go through the
            // per-part walk below.
            if (!Module.IsModule(name))
                return GetRepositoryByShortNameAndState(
                    orgId, name, state, storageFiles);

            string[] nameParts = Module.GetNameParts(name);

            Dictionary<string, long> nameOffsetByName;
            // If any distinct part is missing from the names file, no repository can carry the
            // full name, so the repositories file is never read.
            if (!TryGetFullNamePartsOffsets(
                    nameParts, storageFiles.GetRepositoryNamesFile(orgId), out nameOffsetByName))
                return RepositoryRow.Empty;

            switch (state)
            {
                case RepositoryState.Available:
                    return GetAvailableRepositoryByFullNameParts(
                        nameParts, nameOffsetByName, storageFiles.GetRepositoriesFile(orgId));
                case RepositoryState.Deleted:
                    return GetDeletedRepositoryByFullNameParts(
                        nameParts, nameOffsetByName, storageFiles.GetRepositoriesFile(orgId));
                case RepositoryState.Moved:
                    return GetMovedRepositoryByFullNameParts(
                        nameParts, nameOffsetByName, storageFiles.GetRepositoriesFile(orgId));
                default:
                    // An unknown state value throws instead of returning the empty row.
                    throw new ArgumentException($"Invalid state {state}");
            }
        }

        static RepositoryRow GetRepositoryByShortNameAndState(
            uint orgId, string name, RepositoryState state, StorageFiles storageFiles)
        {
            long nameOffset = NameReader.FindNameOffset(
                name, storageFiles.GetRepositoryNamesFile(orgId));

            // NameReader returns -1 when the name is not in the names file.
            if (nameOffset == -1)
                return RepositoryRow.Empty;

            // The invalid parent pair is the same one used for the first part of a module name, so
            // only rows without a parent match; only the first match in the file is returned.
            return RepositoryReader.ReadFirst(
                new FindByRepositoryNameOffsetParentAndState(
                    (uint)nameOffset,
                    RepId.Invalid.Id,
                    RepId.Invalid.DeprecatedModuleId,
                    state),
                storageFiles.GetRepositoriesFile(orgId));
        }

        static RepositoryRow GetAvailableRepositoryByFullNameParts(
            string[] names,
            Dictionary<string, long> nameOffsetByName,
            IMemoryMappedStorageFile repositoriesFile)
        {
            RepositoryRow result = RepositoryRow.Empty;

            // The walk starts from the invalid parent pair, and after each match the row's Id and
            // DeprecatedModuleId become the parent pair for the next part.
            uint parentId = RepId.Invalid.Id;
            uint deprecatedParentId = RepId.Invalid.DeprecatedModuleId;

            foreach (string name in names)
            {
                // Example: for "a/b", "a" is read with the invalid parent, then "b" with parent
                // a.Id, and the row for "b" is returned.
                if (!nameOffsetByName.TryGetValue(name, out long offset))
                    return RepositoryRow.Empty;

                result = RepositoryReader.ReadFirst(
                    new FindByRepositoryNameOffsetParentAndState(
                        (uint)offset,
                        parentId,
                        deprecatedParentId,
                        RepositoryState.Available),
                    repositoriesFile);

                // A missing part at any depth ends the walk with the empty row.
                if (RepositoryRow.IsEmpty(ref result))
                    return result;

                parentId = result.Id;
                deprecatedParentId = result.DeprecatedModuleId;
            }

            return result;
        }

        static RepositoryRow GetDeletedRepositoryByFullNameParts(
            string[] names,
            Dictionary<string, long> nameOffsetByName,
            IMemoryMappedStorageFile repositoriesFile)
        {
            // The first part may be Deleted or Available, so a deleted module under a parent that
            // still exists can be found; every matching row is kept, not just the first.
            List<RepositoryRow> parentRows = RepositoryReader.Read(
                new FindByRepositoryNameOffsetParentAndStates(
                    (uint)nameOffsetByName[names[0]],
                    RepId.Invalid.Id,
                    RepId.Invalid.DeprecatedModuleId,
                    new RepositoryState[] {
                        RepositoryState.Deleted,
                        RepositoryState.Available}),
                repositoriesFile);

            if (parentRows.Count == 0)
                return RepositoryRow.Empty;

            // we don't want the definitive repostiory because
            // these are the names of the module parts
            int i;
            // Only the middle parts are handled here; after the loop, i equals names.Length - 1
            // whenever there are at least two parts, and the final lookup uses it for the last
            // part.
            for (i = 1; i < names.Length - 1; ++i)
            {
                List<RepositoryRow> tmpParentRows = new List<RepositoryRow>();

                foreach (RepositoryRow parentRow in parentRows)
                {
                    // Below a deleted parent only deleted children are accepted; below an
                    // available parent a child may be deleted or available. Children of every
                    // candidate parent are gathered, so all paths are explored.
                    tmpParentRows.AddRange(RepositoryReader.Read(
                        (parentRow.State == (byte)RepositoryState.Deleted) ?
                            (IFindCondition<RepositoryRow>)
                            new FindByRepositoryNameOffsetParentAndState(
                                (uint)nameOffsetByName[names[i]],
                                parentRow.Id,
                                parentRow.DeprecatedModuleId,
                                RepositoryState.Deleted) :
                            new FindByRepositoryNameOffsetParentAndStates(
                                (uint)nameOffsetByName[names[i]],
                                parentRow.Id,
                                parentRow.DeprecatedModuleId,
                                new RepositoryState[] { RepositoryState.Deleted, RepositoryState.Available }),
                        repositoriesFile));
                }

                // If no path reaches this depth, the name cannot resolve.
                if (tmpParentRows.Count == 0)
                    return RepositoryRow.Empty;

                parentRows = tmpParentRows;
            }

            foreach (RepositoryRow parentRow in parentRows)
            {
                // The last part itself must be Deleted; the first candidate parent, in read order,
                // that has such a child wins.
                RepositoryRow result = RepositoryReader.ReadFirst(
                    new FindByRepositoryNameOffsetParentAndState(
                        (uint)nameOffsetByName[names[i]],
                        parentRow.Id,
                        parentRow.DeprecatedModuleId,
                        RepositoryState.Deleted),
                    repositoriesFile);

                if (!RepositoryRow.IsEmpty(ref result))
                    return result;
            }

            return RepositoryRow.Empty;
        }

        static RepositoryRow GetMovedRepositoryByFullNameParts(
            string[] names,
            Dictionary<string, long> nameOffsetByName,
            IMemoryMappedStorageFile repositoriesFile)
        {
            // Ancestors of a moved repository may be in any of these three states.
            HashSet<byte> states = new HashSet<byte>()
                {
                    (byte)RepositoryState.Available,
                    (byte)RepositoryState.Deleted,
                    (byte)RepositoryState.Moved
                };

            List<RepositoryRow> parentRows = RepositoryReader.Read(
                new FindByRepositoryNameOffsetParentAndStates(
                    (uint)nameOffsetByName[names[0]],
                    RepId.Invalid.Id,
                    RepId.Invalid.DeprecatedModuleId,
                    states),
                repositoriesFile);

            if (parentRows.Count == 0)
                return RepositoryRow.Empty;

            // we have to evaluate all possible paths of the module name parts
            // in order to find the module
            List<RepositoryRow> possibleRows = new List<RepositoryRow>(parentRows.Count);

            // Unlike the deleted lookup, each root candidate follows only the first matching child
            // for each middle part, giving at most one candidate per root row.
            foreach (RepositoryRow parentRow in parentRows)
            {
                // foundDeleted becomes true once any row on the path is not Available, so a Moved
                // ancestor counts as well as a Deleted one.
                bool foundDeleted = parentRow.State != (byte)RepositoryState.Available;

                // we don't want the last repository because
                // these are the names of the module parts
                RepositoryRow row = parentRow;
                for (int i = 1; i < names.Length - 1; ++i)
                {
                    row = RepositoryReader.ReadFirst(
                        new FindByRepositoryNameOffsetParentAndStates(
                            (uint)nameOffsetByName[names[i]],
                            row.Id,
                            row.DeprecatedModuleId,
                            states),
                        repositoriesFile);

                    // The break leaves row empty, and the check after the loop then skips this
                    // root candidate.
                    if (RepositoryRow.IsEmpty(ref row))
                        break;

                    foundDeleted |= row.State != (byte)RepositoryState.Available;
                }

                if (RepositoryRow.IsEmpty(ref row))
                    continue;

                // On an all-available path the last part must be Moved; otherwise Available is
                // accepted too. Example: for "a/b/c" with "a" deleted, "c" may be Available or
                // Moved.
                row = RepositoryReader.ReadFirst(!foundDeleted ?
                    (IFindCondition<RepositoryRow>)
                        new FindByRepositoryNameOffsetParentAndState(
                            (uint)nameOffsetByName[names[names.Length - 1]],
                            row.Id,
                            row.DeprecatedModuleId,
                            RepositoryState.Moved) :
                    new FindByRepositoryNameOffsetParentAndStates(
                        (uint)nameOffsetByName[names[names.Length - 1]],
                        row.Id,
                        row.DeprecatedModuleId,
                        new RepositoryState[] { RepositoryState.Available, RepositoryState.Moved }),
                    repositoriesFile);

                if (!RepositoryRow.IsEmpty(ref row))
                    possibleRows.Add(row);
            }

            // With several candidates only the first two are compared: a Wheel row wins, otherwise
            // the first is taken unless it is a ShortCut, in which case the second is returned.
            if (possibleRows.Count == 0)
                return RepositoryRow.Empty;

            if (possibleRows.Count == 1)
                return possibleRows[0];

            if (possibleRows[0].Type == (byte)RepositoryType.Wheel)
                return possibleRows[0];
            if (possibleRows[1].Type == (byte)RepositoryType.Wheel)
                return possibleRows[1];

            // for mount points in the middle of the module, if one of them was a shortcut
            // and the other one isn't, we choose the one that isn't
            if (possibleRows[0].Type != (byte)RepositoryType.ShortCut)
                return possibleRows[0];
            return possibleRows[1];
        }

        static bool TryGetFullNamePartsOffsets(
            string[] nameParts,
            LockedStorageFile namesFile,
            out Dictionary<string, long> nameOffsetByName)
        {
            // Duplicate parts collapse in the set, so "a/b/a" needs two offsets; success means
            // every distinct part was found.
            HashSet<string> nameSet = new HashSet<string>(nameParts);

            nameOffsetByName = NameReader.FindNamesOffset(
                nameSet, namesFile);

            return nameOffsetByName.Count == nameSet.Count;
        }
    }
}
