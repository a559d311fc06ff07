/*
 * Keeps an organization's accumulated usage per repository and merges newer figures into it.
 * UsagePerRepositoryAppender changes an OrganizationUsagePerRepository in place.
 * AppendPartialUsage folds in a batch of traffic and counters, marking deletions and moving
 * entries between projects, while AppendDbUsage, AppendDbSize and ApplyOverrides overwrite sizes
 * or counts, and the add and remove methods maintain the entry list. Because RepositoryUsage is a
 * value type, each update copies an entry into a local, changes it and writes it back at the same
 * index. An entry turned Moved or Deleted has its sizes and repository counts zeroed, and the
 * merge methods skip it from then on.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.Usage
{
    /// <summary>
    /// Accumulated usage of an organization, one entry per repository and project, plus the
    /// traffic that belongs to no repository and the size of the repositories database.
    /// </summary>
    public class OrganizationUsagePerRepository
    {
        /// <summary>
        /// Set by AppendDbSize only when the reported size is above zero. It is the starting value
        /// of both the storage total and the summary's DatabaseSize.
        /// </summary>
        public ulong RepositoriesDatabaseSize;

        /// <summary>
        /// Traffic that is tied to no repository, including batch entries that lack a repository
        /// type or project. Only the sent figure feeds CalculateVcsNetworkOutboundBytes; the
        /// ignored pair is kept apart and counted in neither total.
        /// </summary>
        public ulong NoRepositoryRelatedSentBytes;
        public ulong NoRepositoryRelatedReceivedBytes;
        public ulong NoRepositoryRelatedIgnoredSentBytes;
        public ulong NoRepositoryRelatedIgnoredReceivedBytes;

        /// <summary>
        /// One RepId can appear in several entries, for example a Moved entry under the old project
        /// and an Active one under the new project. For that reason, lookups match on RepId
        /// together with status and often project.
        /// </summary>
        public List<RepositoryUsage> RepositoryUsages = new List<RepositoryUsage>();

        /// <summary>
        /// RepositoryUsage is a struct, so copying the list copies the entries.
        /// </summary>
        public OrganizationUsagePerRepository Clone()
        {
            // MemberwiseClone copies the numeric fields but shares the list reference. Giving the
            // copy its own list keeps later Add or RemoveAt on either object from reaching the
            // other.
            OrganizationUsagePerRepository result = (OrganizationUsagePerRepository)MemberwiseClone();
            result.RepositoryUsages = new List<RepositoryUsage>(RepositoryUsages);
            return result;
        }

        /// <summary>
        /// The repositories database plus the storage of the active, tracked repositories.
        /// </summary>
        public ulong CalculateVcsStorageSizeBytes()
        {
            ulong result = RepositoriesDatabaseSize;

            // Example: a database size of 100 and two tracked active entries with StorageBytes 40
            // and 60 give 200. Untracked, Moved and Deleted entries add nothing whatever they
            // hold.
            foreach (RepositoryUsage repUsage in RepositoryUsages)
            {
                if (!repUsage.HasToTrackUsage)
                    continue;

                if (repUsage.Status != (byte)RepositoryUsageStatus.Active)
                    continue;

                result += repUsage.StorageBytes;
            }

            return result;
        }

        /// <summary>
        /// Every byte sent: the traffic of no repository plus that of each tracked repository,
        /// whatever its status, because moved and deleted entries keep their past traffic.
        /// </summary>
        public ulong CalculateVcsNetworkOutboundBytes()
        {
            // Only sent bytes count here; ignored sent bytes, with or without a repository, are
            // left out.
            ulong result = NoRepositoryRelatedSentBytes;

            foreach (RepositoryUsage repUsage in RepositoryUsages)
            {
                if (!repUsage.HasToTrackUsage)
                    continue;

                result += repUsage.SentBytes;
            }

            return result;
        }
    }

    /// <summary>
    /// Per-repository figures that AppendDbUsage writes onto the active entries with the same
    /// RepositoryId. The counts replace the entry's counts, and DatabaseSize is only ever raised to
    /// EstimatedDbUsedSize.
    /// </summary>
    class RepositoryDbUsage
    {
        internal RepId RepositoryId;

        internal ulong EstimatedDbUsedSize;

        internal UInt32 ObjectsCount;
        internal UInt32 BranchesCount;
        internal UInt32 ChangesetsCount;
        internal UInt32 RevisionsCount;
        internal UInt32 FilesOver100MBCount;
    }

    static class UsagePerRepositoryAppender
    {
        /// <summary>
        /// Merges one batch into usage in three passes. The first matches batch entries to Active
        /// entries by RepId, then appends the entries created by project moves, and finally builds
        /// entries for batch repositories that had no Active entry.
        /// </summary>
        internal static void AppendPartialUsage(
            OrganizationPartialUsagePerRepository partialUsage,
            OrganizationUsagePerRepository usage)
        {
            // The no-repository traffic is added before the early return, so it counts even when
            // the batch carries no repository entries.
            usage.NoRepositoryRelatedReceivedBytes += partialUsage.NoRepositoryRelatedReceivedBytes;
            usage.NoRepositoryRelatedSentBytes += partialUsage.NoRepositoryRelatedSentBytes;
            usage.NoRepositoryRelatedIgnoredReceivedBytes += partialUsage.NoRepositoryRelatedIgnoredReceivedBytes;
            usage.NoRepositoryRelatedIgnoredSentBytes += partialUsage.NoRepositoryRelatedIgnoredSentBytes;

            if (!partialUsage.HasRepositoryUsages())
            {
                return;
            }

            Dictionary<RepId, RepositoryPartialUsage> newRepPartialUsages =
                new Dictionary<RepId, RepositoryPartialUsage>();

            foreach (RepositoryPartialUsage repUsage in partialUsage.RepositoryUsages)
            {
                // Dictionary.Add throws on a repeated RepId, so a batch must hold at most one
                // partial entry per repository.
                newRepPartialUsages.Add(repUsage.RepId, repUsage);
            }

            // Entries created for moves are collected here and appended only after the loop, so
            // the loop does not visit entries it has just created.
            List<RepositoryUsage> movedRepUsagesWithoutActiveEntry = new List<RepositoryUsage>();

            for (int i = 0; i < usage.RepositoryUsages.Count; ++i)
            {
                RepositoryUsage orgRepUsage = usage.RepositoryUsages[i];

                // Each batch entry goes to the first Active entry with its RepId and is then
                // removed from the map, so a later Active entry with the same RepId receives
                // nothing from this batch.
                if (orgRepUsage.Status != (byte)RepositoryUsageStatus.Active)
                {
                    continue;
                }

                RepositoryPartialUsage newRepUsage;
                if (!newRepPartialUsages.TryGetValue(orgRepUsage.RepId, out newRepUsage))
                {
                    continue;
                }

                // Removing matched entries leaves in the map only repositories that have no Active
                // entry, which the final pass handles.
                newRepPartialUsages.Remove(orgRepUsage.RepId);

                // For a deleted repository, the sizes and counts are cleared and the status
                // becomes Deleted, but this batch's traffic and operation counts are still added
                // to the same entry.
                if (newRepUsage.WasDeleted)
                {
                    SetInactiveStateUsage(
                        ref orgRepUsage,
                        newRepUsage,
                        RepositoryUsageStatus.Deleted);

                    usage.RepositoryUsages[i] = orgRepUsage;
                    continue;
                }

                // A null ProjectId or an unchanged project means a plain accumulation onto the
                // existing entry.
                if (newRepUsage.ProjectId == null ||
                    orgRepUsage.GetProjectId().Equals(newRepUsage.ProjectId))
                {
                    AppendActiveRepositoryUsageData(ref orgRepUsage, newRepUsage);

                    usage.RepositoryUsages[i] = orgRepUsage;
                    continue;
                }

                // The project changed, so this looks for an entry of this RepId under the new
                // project whose status is anything but Moved. It cannot find entry i itself, whose
                // project differs from the new one.
                int movedEntryIndex = FindIndexOfRepositoryUsage(
                    usage.RepositoryUsages, orgRepUsage.RepId, newRepUsage.ProjectId.Value);

                // Example: entry (rep 1, project P, Active, sent 500) and a batch entry (rep 1,
                // project Q, sent 20) with no entry for Q. The copy starts under Q with sent 0 and
                // ends at 20, and the P entry becomes Moved, keeping sent 500 with its sizes
                // zeroed.
                RepositoryUsage updatedMovedEntry = BuildNewActiveEntryForMoved(
                    orgRepUsage,
                    newRepUsage.ProjectId.Value,
                    movedEntryIndex != -1 ? usage.RepositoryUsages[movedEntryIndex] : new RepositoryUsage?());

                // This batch's data goes to the entry under the new project, never to the entry
                // being retired.
                AppendActiveRepositoryUsageData(ref updatedMovedEntry, newRepUsage);

                if (movedEntryIndex != -1)
                {
                    usage.RepositoryUsages[movedEntryIndex] = updatedMovedEntry;
                }
                else
                {
                    movedRepUsagesWithoutActiveEntry.Add(updatedMovedEntry);
                }

                // Passing null partial data zeroes sizes and counts but adds no traffic, so past
                // traffic stays on the old project's entry.
                SetInactiveStateUsage(
                    ref orgRepUsage, null, RepositoryUsageStatus.Moved);

                usage.RepositoryUsages[i] = orgRepUsage;
            }

            usage.RepositoryUsages.AddRange(movedRepUsagesWithoutActiveEntry);

            // Each remaining batch entry is a repository with no Active entry in usage.
            foreach (RepositoryPartialUsage leftPendingRepUsage in newRepPartialUsages.Values)
            {
                // Without a repository type or project no entry can be built. Its traffic, ignored
                // bytes included, goes to the no-repository totals, and its sizes and operation
                // counts are not stored anywhere.
                if (leftPendingRepUsage.RepoType == null || leftPendingRepUsage.ProjectId == null)
                {
                    usage.NoRepositoryRelatedSentBytes += leftPendingRepUsage.SentBytes;
                    usage.NoRepositoryRelatedReceivedBytes += leftPendingRepUsage.ReceivedBytes;

                    usage.NoRepositoryRelatedIgnoredSentBytes += leftPendingRepUsage.IgnoredSentBytes;
                    usage.NoRepositoryRelatedIgnoredReceivedBytes += leftPendingRepUsage.IgnoredReceivedBytes;
                    continue;
                }

                // The new entry starts with zero figures, so the appended batch values become its
                // values.
                RepositoryUsage repUsage = new RepositoryUsage
                {
                    RepId = leftPendingRepUsage.RepId,
                    RepositoryType = (byte)leftPendingRepUsage.RepoType.Value,
                    Status = (byte)RepositoryUsageStatus.Active
                };

                repUsage.SetProjectId(leftPendingRepUsage.ProjectId.Value);

                // A repository that is first seen already deleted is stored as Deleted, with zero
                // sizes and only this batch's traffic and operation counts.
                if (leftPendingRepUsage.WasDeleted)
                {
                    SetInactiveStateUsage(
                        ref repUsage,
                        leftPendingRepUsage,
                        RepositoryUsageStatus.Deleted);

                    usage.RepositoryUsages.Add(repUsage);
                    continue;
                }

                AppendActiveRepositoryUsageData(ref repUsage, leftPendingRepUsage);

                usage.RepositoryUsages.Add(repUsage);
            }
        }

        /// <summary>
        /// Builds the Active entry for a repository's new project. An existing entry is reused when
        /// one was found; otherwise the entry is built from a copy of the entry being moved.
        /// </summary>
        static RepositoryUsage BuildNewActiveEntryForMoved(
            RepositoryUsage currentlyActiveEntry,
            Guid newProjectId,
            RepositoryUsage? previouslyMovedEntry)
        {
            if (previouslyMovedEntry != null)
            {
                RepositoryUsage updatedMovedEntry = previouslyMovedEntry.Value;

                updatedMovedEntry.Status = (byte)RepositoryUsageStatus.Active;
                updatedMovedEntry.SetProjectId(newProjectId);

                // Sizes and repository counts describe the repository as it is now, so they come
                // from the entry being moved. The reused entry keeps its own traffic and operation
                // counts.
                updatedMovedEntry.DatabaseSize = currentlyActiveEntry.DatabaseSize;
                updatedMovedEntry.DataSize = currentlyActiveEntry.DataSize;
                updatedMovedEntry.ObjectsCount = currentlyActiveEntry.ObjectsCount;
                updatedMovedEntry.RevisionsCount = currentlyActiveEntry.RevisionsCount;
                updatedMovedEntry.BranchesCount = currentlyActiveEntry.BranchesCount;
                updatedMovedEntry.ChangesetsCount = currentlyActiveEntry.ChangesetsCount;
                updatedMovedEntry.FilesOver100MBCount = currentlyActiveEntry.FilesOver100MBCount;

                return updatedMovedEntry;
            }

            // With no earlier entry, the copy keeps the sizes and counts but zeroes traffic and
            // operations. Those stay on the old entry, which the caller then marks Moved.
            RepositoryUsage remainingBytesEntry = currentlyActiveEntry;

            remainingBytesEntry.Status = (byte)RepositoryUsageStatus.Active;

            remainingBytesEntry.SetProjectId(newProjectId);

            remainingBytesEntry.ReceivedBytes = 0;
            remainingBytesEntry.SentBytes = 0;

            remainingBytesEntry.IgnoredReceivedBytes = 0;
            remainingBytesEntry.IgnoredSentBytes = 0;

            remainingBytesEntry.CheckinsCount = 0;
            remainingBytesEntry.PullsCount = 0;
            remainingBytesEntry.PushesCount = 0;
            remainingBytesEntry.DiffsCount = 0;
            remainingBytesEntry.MergesCount = 0;
            remainingBytesEntry.BranchExplorersCount = 0;
            remainingBytesEntry.DeletedChangesetsCount = 0;

            return remainingBytesEntry;
        }

        /// <summary>
        /// Replaces the branch, changeset and large-file counts of every Active entry whose RepId
        /// has an override; all other fields are untouched. The loop does not stop at the first
        /// match, so each Active entry sharing that RepId is overridden.
        /// </summary>
        internal static void ApplyOverrides(
            Dictionary<RepId, RespositoryUsageOverrides> overrideMap,
            OrganizationUsagePerRepository usages)
        {
            for (int i = 0; i < usages.RepositoryUsages.Count; ++i)
            {
                RepositoryUsage repUsage = usages.RepositoryUsages[i];

                if (repUsage.Status != (byte)RepositoryUsageStatus.Active)
                {
                    continue;
                }

                RespositoryUsageOverrides usageOverrides;

                if (!overrideMap.TryGetValue(repUsage.RepId, out usageOverrides))
                {
                    continue;
                }

                repUsage.BranchesCount = usageOverrides.BranchesCount;
                repUsage.ChangesetsCount = usageOverrides.ChangesetsCount;
                repUsage.FilesOver100MBCount = usageOverrides.FilesOver100MBCount;

                usages.RepositoryUsages[i] = repUsage;
            }
        }

        internal static void AppendDbUsage(
            IList<RepositoryDbUsage> repositoryDbUsages,
            OrganizationUsagePerRepository usage)
        {
            // A null or empty list leaves usage unchanged.
            if (repositoryDbUsages == null || repositoryDbUsages.Count == 0)
            {
                return;
            }

            Dictionary<RepId, RepositoryDbUsage> repositoryDbUsagesMap = new Dictionary<RepId, RepositoryDbUsage>();

            foreach (RepositoryDbUsage newRepDbUsage in repositoryDbUsages)
            {
                // Add throws on a repeated RepositoryId in the input list.
                repositoryDbUsagesMap.Add(newRepDbUsage.RepositoryId, newRepDbUsage);
            }

            for (int i = 0; i < usage.RepositoryUsages.Count; ++i)
            {
                RepositoryUsage repUsage = usage.RepositoryUsages[i];

                if (repUsage.Status != (byte)RepositoryUsageStatus.Active)
                {
                    continue;
                }

                RepositoryDbUsage repDbUsage;
                if (!repositoryDbUsagesMap.TryGetValue(repUsage.RepId, out repDbUsage))
                {
                    continue;
                }

                AppendRepositoryDbUsageData(ref repUsage, repDbUsage);
                usage.RepositoryUsages[i] = repUsage;
            }
        }

        internal static void AppendDbSize(
            OrganizationDbSize orgDbSize, OrganizationUsagePerRepository usage)
        {
            // A reported size of zero leaves the stored organization size as it was.
            if (orgDbSize.RepositoriesUsedSizeInB > 0)
            {
                usage.RepositoriesDatabaseSize = orgDbSize.RepositoriesUsedSizeInB;
            }

            if (orgDbSize.RepositoryDbSizes.Count == 0)
            {
                return;
            }

            // Add throws if RepositoryDbSizes holds the same RepositoryId twice.
            Dictionary<RepId, RepositoryDbSize> repositoryDbSizes = new Dictionary<RepId, RepositoryDbSize>();

            foreach (RepositoryDbSize repSize in orgDbSize.RepositoryDbSizes)
            {
                repositoryDbSizes.Add(repSize.RepositoryId, repSize);
            }

            for (int i = 0; i < usage.RepositoryUsages.Count; ++i)
            {
                RepositoryUsage repUsage = usage.RepositoryUsages[i];

                if (repUsage.Status != (byte)RepositoryUsageStatus.Active)
                {
                    continue;
                }

                RepositoryDbSize repDbSize;
                if (!repositoryDbSizes.TryGetValue(repUsage.RepId, out repDbSize))
                {
                    continue;
                }

                // Unlike AppendRepositoryDbUsageData, this overwrites DatabaseSize even when the
                // new value is smaller.
                repUsage.DatabaseSize = repDbSize.UsedSizeInB;
                usage.RepositoryUsages[i] = repUsage;
            }
        }

        internal static OrganizationUsageSummary CalculateOrganizationSummary(
            OrganizationUsagePerRepository usage)
        {
            // Example: database size 100 and tracked Active entries with (DatabaseSize, DataSize)
            // of (10, 5) and (20, 7) give DatabaseSize 130 and DataSize 12.
            OrganizationUsageSummary result = new OrganizationUsageSummary();

            result.DatabaseSize = usage.RepositoriesDatabaseSize;

            // A null list yields a summary holding only the organization database size.
            if (usage.RepositoryUsages == null)
            {
                return result;
            }

            foreach (RepositoryUsage rep in usage.RepositoryUsages)
            {
                if (!rep.HasToTrackUsage)
                {
                    continue;
                }

                if (rep.Status != (byte)RepositoryUsageStatus.Active)
                {
                    continue;
                }

                result.DatabaseSize += rep.DatabaseSize;
                result.DataSize += rep.DataSize;
            }

            return result;
        }

        /// <summary>
        /// Removes only the first entry with this RepId, whatever its status or project; other
        /// entries for the same repository remain.
        /// </summary>
        internal static void RemoveRepositoryUsage(
            RepId repId,
            OrganizationUsagePerRepository usage)
        {
            for (int i = 0; i < usage.RepositoryUsages.Count; ++i)
            {
                RepositoryUsage repUsage = usage.RepositoryUsages[i];

                if (!repUsage.RepId.Equals(repId))
                {
                    continue;
                }

                usage.RepositoryUsages.RemoveAt(i);
                return;
            }
        }

        /// <summary>
        /// An Active entry with the same RepId and project only gets its repository type updated.
        /// Otherwise a new Active entry with zero figures is added, even when the RepId has Active
        /// entries under other projects.
        /// </summary>
        internal static void AddRepositoryUsage(
            RepId repId,
            RepositoryType repositoryType,
            OrganizationUsagePerRepository usage,
            Guid projectId)
        {
            for (int i = 0; i < usage.RepositoryUsages.Count; ++i)
            {
                RepositoryUsage repUsage = usage.RepositoryUsages[i];

                if (!repUsage.RepId.Equals(repId))
                {
                    continue;
                }

                if (repUsage.Status != (byte)RepositoryUsageStatus.Active)
                {
                    continue;
                }

                if (!repUsage.GetProjectId().Equals(projectId))
                {
                    continue;
                }

                repUsage.RepositoryType = (byte)repositoryType;
                usage.RepositoryUsages[i] = repUsage;
                return;
            }

            RepositoryUsage initializedRepUsage = new RepositoryUsage
            {
                RepId = repId,
                RepositoryType = (byte)repositoryType,
                Status = (byte)RepositoryUsageStatus.Active
            };

            initializedRepUsage.SetProjectId(projectId);
            usage.RepositoryUsages.Add(initializedRepUsage);
        }

        internal static List<RepId> RemoveRepositoryUsagesNotInList(
            List<RepId> repIdsToKeep,
            OrganizationUsagePerRepository usage)
        {
            List<RepId> removedReps = new List<RepId>();

            HashSet<RepId> repIds = new HashSet<RepId>(repIdsToKeep);

            // Walking backwards lets RemoveAt shift only entries already visited. A RepId with
            // several entries appears once in the result for each entry removed.
            for (int i = usage.RepositoryUsages.Count - 1; i >= 0; --i)
            {
                if (repIds.Contains(usage.RepositoryUsages[i].RepId))
                {
                    continue;
                }

                removedReps.Add(usage.RepositoryUsages[i].RepId);
                usage.RepositoryUsages.RemoveAt(i);
            }

            return removedReps;
        }

        internal static void FreeRepositorySize(
            RepId repId,
            OrganizationUsagePerRepository usage,
            ulong freedSize)
        {
            // This acts on the first active entry with this RepId.
            for (int i = 0; i < usage.RepositoryUsages.Count; ++i)
            {
                RepositoryUsage repUsage = usage.RepositoryUsages[i];

                if (!repUsage.RepId.Equals(repId))
                {
                    continue;
                }

                if (repUsage.Status != (byte)RepositoryUsageStatus.Active)
                {
                    continue;
                }

                // Clamps at zero: freeing 50 from a DataSize of 30 gives 0 rather than wrapping
                // the unsigned value.
                repUsage.DataSize = repUsage.DataSize > freedSize ? repUsage.DataSize - freedSize : 0;
                usage.RepositoryUsages[i] = repUsage;
                return;
            }
        }

        /// <summary>
        /// Adds a batch's sizes, traffic and operation counts onto an Active entry.
        /// </summary>
        static void AppendActiveRepositoryUsageData(
            ref RepositoryUsage repUsage, RepositoryPartialUsage newRepUsage)
        {
            repUsage.DataSize += newRepUsage.DataSize;

            // Workaround. This shouldn't be required but there are sometimes that deleted size + repository cache update
            // won't match. This situation should be improved but most likely is some weird edge case that it needs to
            // be investigated.
            if (newRepUsage.DeletedDataSize > 0 && repUsage.DataSize < newRepUsage.DeletedDataSize)
            {
                newRepUsage.DeletedDataSize = repUsage.DataSize;
            }

            // Example: DataSize 10 with a batch DataSize of 5 and DeletedDataSize of 20 gives 15,
            // so the deleted size is lowered to 15 and DataSize ends at 0.
            repUsage.DataSize -= newRepUsage.DeletedDataSize;
            repUsage.ReceivedBytes += newRepUsage.ReceivedBytes;
            repUsage.SentBytes += newRepUsage.SentBytes;

            repUsage.IgnoredReceivedBytes += newRepUsage.IgnoredReceivedBytes;
            repUsage.IgnoredSentBytes += newRepUsage.IgnoredSentBytes;

            repUsage.CheckinsCount += newRepUsage.CheckinsCount;
            repUsage.PullsCount += newRepUsage.PullsCount;
            repUsage.PushesCount += newRepUsage.PushesCount;
            repUsage.DiffsCount += newRepUsage.DiffsCount;
            repUsage.MergesCount += newRepUsage.MergesCount;
            repUsage.BranchExplorersCount += newRepUsage.BranchExplorersCount;
            repUsage.DeletedChangesetsCount += newRepUsage.DeletedChangesetsCount;

            // These four counts arrive as signed changes and are clamped at zero, so 3 plus -5
            // gives 0; the operation counts above are plain sums.
            repUsage.RevisionsCount = SumWithoutNegativeValues(
                repUsage.RevisionsCount, newRepUsage.RevisionsCount);

            repUsage.BranchesCount = SumWithoutNegativeValues(
                repUsage.BranchesCount, newRepUsage.BranchesCount);

            repUsage.ChangesetsCount = SumWithoutNegativeValues(
                repUsage.ChangesetsCount, newRepUsage.ChangesetsCount);

            repUsage.FilesOver100MBCount = SumWithoutNegativeValues(
                repUsage.FilesOver100MBCount, newRepUsage.FilesOver100MBCount);
        }

        /// <summary>
        /// The counts, including ObjectsCount, which batch data never changes, are overwritten
        /// rather than added.
        /// </summary>
        static void AppendRepositoryDbUsageData(ref RepositoryUsage repUsage, RepositoryDbUsage newRepUsage)
        {
            repUsage.BranchesCount = newRepUsage.BranchesCount;
            repUsage.ChangesetsCount = newRepUsage.ChangesetsCount;
            repUsage.ObjectsCount = newRepUsage.ObjectsCount;
            repUsage.RevisionsCount = newRepUsage.RevisionsCount;

            repUsage.FilesOver100MBCount = newRepUsage.FilesOver100MBCount;

            // do not register less db usage from cloud usages. The database usage is defined by the real database usage.
            if (repUsage.DatabaseSize >= newRepUsage.EstimatedDbUsedSize)
            {
                return;
            }
            repUsage.DatabaseSize = newRepUsage.EstimatedDbUsedSize;
        }

        /// <summary>
        /// Returns the index of the first entry with this RepId and project whose status is not
        /// Moved, or -1 when there is none.
        /// </summary>
        static int FindIndexOfRepositoryUsage(
            List<RepositoryUsage> repositoryUsages,
            RepId repId,
            Guid projectId)
        {
            for (int i = 0; i < repositoryUsages.Count; ++i)
            {
                RepositoryUsage repUsage = repositoryUsages[i];

                if (!repUsage.RepId.Equals(repId))
                {
                    continue;
                }

                if (repUsage.GetProjectId().Equals(projectId) &&
                    repUsage.Status != (byte)RepositoryUsageStatus.Moved)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Zeroes the sizes and repository counts and sets the status. With null partial data the
        /// traffic and operation counts are left as they are; otherwise the batch's values are
        /// added to them.
        /// </summary>
        static void SetInactiveStateUsage(
            ref RepositoryUsage repUsage,
            RepositoryPartialUsage newRepUsage,
            RepositoryUsageStatus status)
        {
            repUsage.DatabaseSize = 0;

            repUsage.DataSize = 0;

            repUsage.ObjectsCount = 0;
            repUsage.RevisionsCount = 0;
            repUsage.BranchesCount = 0;
            repUsage.ChangesetsCount = 0;
            repUsage.FilesOver100MBCount = 0;

            repUsage.Status = (byte)status;

            if (newRepUsage == null)
            {
                return;
            }

            repUsage.ReceivedBytes += newRepUsage.ReceivedBytes;
            repUsage.SentBytes += newRepUsage.SentBytes;

            repUsage.IgnoredReceivedBytes += newRepUsage.IgnoredReceivedBytes;
            repUsage.IgnoredSentBytes += newRepUsage.IgnoredSentBytes;

            repUsage.CheckinsCount += newRepUsage.CheckinsCount;
            repUsage.PullsCount += newRepUsage.PullsCount;
            repUsage.PushesCount += newRepUsage.PushesCount;
            repUsage.DiffsCount += newRepUsage.DiffsCount;
            repUsage.MergesCount += newRepUsage.MergesCount;
            repUsage.BranchExplorersCount += newRepUsage.BranchExplorersCount;
            repUsage.DeletedChangesetsCount += newRepUsage.DeletedChangesetsCount;
        }

        static UInt32 SumWithoutNegativeValues(
            UInt32 currentValue, int newValueToSum)
        {
            // uint plus int is computed as long in C#, so a negative sum can be detected; for
            // example, 2 plus -7 gives -5, which becomes 0.
            Int64 result = currentValue + newValueToSum;
            if (result >= 0)
            {
                return (UInt32)result;
            }
            return 0;
        }
    }
}
