/*
 * Deletes repository rows that are left in moved states once they are no longer needed, and then
 * cascades the cleanup through the parent and child rows in the same memory-mapped repositories
 * file. When a new repository takes a name, the rows in Moved or MovedDeletedParent state with
 * that name offset and parent are removed; for root projects the match also requires the
 * repository type. When deleted repositories are removed, only their Moved rows are removed, and
 * only parents are pruned. The two cascade helpers work level by level, feeding the rows removed
 * in one pass into the next pass until nothing more qualifies.
 */
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    internal static class RemoveMovedRepositories
    {
        internal static void ForNewRepositoryName(
            byte repType,
            uint nameOffset,
            uint parentId,
            uint parentModuleId,
            IMemoryMappedStorageFile repositoriesFile)
        {
            IFindCondition<RepositoryRow> condition;
            // A root project has invalid parent ids, so its condition also matches on repository
            // type.
            if (!IsRootProject(repType, parentId, parentModuleId))
            {
                condition = new FindByRepositoryNameOffsetParentAndStates(
                    nameOffset,
                    parentId,
                    parentModuleId,
                    new RepositoryState[]
                    {
                        RepositoryState.Moved,
                        RepositoryState.MovedDeletedParent
                    });
            }
            else
            {
                condition = new FindByRepositoryTypeNameOffsetParentAndStates(
                    repType,
                    nameOffset,
                    parentId,
                    parentModuleId,
                    new RepositoryState[]
                    {
                        RepositoryState.Moved,
                        RepositoryState.MovedDeletedParent
                    });
            }

            // Remove returns the rows it deleted. These rows seed both cascades, and parents are
            // pruned before orphan children.
            List<RepositoryRow> movedRepos = RepositoryWriter.Remove(
                condition, repositoriesFile);

            RemoveUnneededParentsForRemovedMoved(movedRepos, repositoriesFile);
            RemoveOrphanChildrenForRemovedMoved(movedRepos, repositoriesFile);
        }

        internal static void ForRemovedDeletedRepositories(
            HashSet<RepId> repIds,
            IMemoryMappedStorageFile repositoriesFile)
        {
            List<RepositoryRow> movedRepos = RepositoryWriter.Remove(
                new FindByRepositoryIdsAndState(
                    repIds, RepositoryState.Moved),
                repositoriesFile);

            RemoveUnneededParentsForRemovedMoved(movedRepos, repositoriesFile);
        }

        /// <summary>
        /// True only for a project whose parent id and deprecated module id both equal those of
        /// RepId.Invalid.
        /// </summary>
        internal static bool IsRootProject(
            byte repType,
            uint parentId,
            uint parentModuleId)
        {
            return repType == (byte)RepositoryType.Project
                && parentId == RepId.Invalid.Id
                && parentModuleId == RepId.Invalid.DeprecatedModuleId;
        }

        /// <summary>
        /// Gives the same result as ForNewRepositoryName for a root project, with the project type
        /// and invalid parent fixed.
        /// </summary>
        internal static void ForNewMovedProjectOnRoot(
            uint nameOffset,
            IMemoryMappedStorageFile repositoriesFile)
        {
            List<RepositoryRow> movedRepos = RepositoryWriter.Remove(
                new FindByRepositoryTypeNameOffsetParentAndStates(
                    (byte)RepositoryType.Project,
                    nameOffset,
                    RepId.Invalid.Id,
                    RepId.Invalid.DeprecatedModuleId,
                    new RepositoryState[]
                    {
                        RepositoryState.Moved,
                        RepositoryState.MovedDeletedParent
                    }),
                repositoriesFile);

            RemoveUnneededParentsForRemovedMoved(movedRepos, repositoriesFile);
            RemoveOrphanChildrenForRemovedMoved(movedRepos, repositoriesFile);
        }

        /// <summary>
        /// Walks upward one level per pass. It collects the parents of the rows just removed and
        /// keeps only those in MovedDeletedParent state. It then drops any parent that still has a
        /// Deleted or Moved child, removes the rest, and repeats with those removed parents.
        /// Example: removing moved repo A lets its MovedDeletedParent parent P be removed if P has
        /// no other Deleted or Moved child, and then P's own parent is checked.
        /// </summary>
        static void RemoveUnneededParentsForRemovedMoved(
            List<RepositoryRow> repsToCheck,
            IMemoryMappedStorageFile file)
        {
            if(repsToCheck.Count == 0)
                return;

            HashSet<byte> parentStates = new()
            {
                (byte)RepositoryState.Deleted,
                (byte)RepositoryState.Moved
            };

            while(repsToCheck.Count > 0)
            {
                // Rows without a parent add nothing here. If no row has a parent, the walk stops.
                HashSet <RepId> parentIds = new(repsToCheck.Count);

                for(int i = 0; i < repsToCheck.Count; i++)
                {
                    RepositoryRow row = repsToCheck[i];

                    if (!RepositoryRow.HasParent(ref row))
                        continue;

                    parentIds.Add(new RepId(
                        row.ParentId, row.ParentDeprecatedModuleId));
                }

                if (parentIds.Count == 0)
                    return;

                // find moved deleted repos in parentIds
                parentIds = RepositoryReader.Read(
                        new FindByRepositoryIdsAndState(
                            parentIds,
                            RepositoryState.MovedDeletedParent),
                        file)
                    .Select(r => new RepId(r.Id, r.DeprecatedModuleId))
                    .ToHashSet();

                if (parentIds.Count == 0)
                    return;

                // skip the reps in parentIds with non-removable children
                repsToCheck = RepositoryReader.Read(
                    new FindByRepositoryParentIdsAndStates(
                        parentIds, parentStates),
                    file);

                foreach (RepositoryRow child in repsToCheck)
                    parentIds.Remove(new RepId(
                        child.ParentId, child.ParentDeprecatedModuleId));

                if (parentIds.Count == 0)
                    return;

                repsToCheck = RepositoryWriter.Remove(
                    new FindByRepositoryIdsAndState(
                        parentIds,
                        RepositoryState.MovedDeletedParent),
                    file);
            }
        }

        /// <summary>
        /// Walks downward one level per pass. Ids from the removed rows that still have a row in
        /// Deleted, Moved or MovedDeletedParent state are set aside. The Deleted or Moved children
        /// of the remaining ids are then removed, and those children seed the next pass.
        /// </summary>
        static void RemoveOrphanChildrenForRemovedMoved(
            List<RepositoryRow> repsToCheck,
            IMemoryMappedStorageFile file)
        {
            if (repsToCheck.Count == 0)
                return;

            HashSet<byte> childrenStates = new()
            {
                (byte)RepositoryState.Deleted,
                (byte)RepositoryState.Moved
            };

            HashSet<byte> missingParentMoved = new()
            {
                (byte)RepositoryState.Deleted,
                (byte)RepositoryState.Moved,
                (byte)RepositoryState.MovedDeletedParent,
            };

            while(repsToCheck.Count > 0)
            {
                HashSet<RepId> repIds = repsToCheck.Select(
                        r => new RepId(r.Id, r.DeprecatedModuleId))
                    .ToHashSet();

                // Only ids with no remaining row in one of these states count as gone. Their
                // children are the only ones treated as orphans.
                repsToCheck = RepositoryReader.Read(
                    new FindByRepositoryIdsAndStates(
                        repIds,
                        missingParentMoved),
                    file);

                foreach (RepositoryRow row in repsToCheck)
                    repIds.Remove(
                        new RepId(row.Id, row.DeprecatedModuleId));

                if (repIds.Count == 0)
                    return;

                repsToCheck = RepositoryWriter.Remove(
                    new FindByRepositoryParentIdsAndStates(
                        repIds, childrenStates),
                    file);
            }
        }
    }
}
