/*
 * Keeps a server's item locks for each organization in two stores: one org-wide legacy lock file
 * keyed by item GUID, and one smart lock file per repository whose entries carry item id,
 * destination and holder branches and revisions, and a Locked or Retained status. Each public
 * method gets the organization's OrganizationLockedItems (built on first use and cached), acquires
 * its SyncObject, and releases it in a finally block. Inside, it reads the relevant file into
 * memory, edits the list, and usually writes it back only when something changed. Lock requests
 * are all-or-nothing: collisions are gathered first and reported in one tracked exception before
 * anything is written. Checkin, undo, delete and move operations shift entries between statuses,
 * update their revisions and branches, and drop retained entries whose holder and destination have
 * met.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.Client.Common;
using Codice.LogWrapper;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Codice.CM.Server
{
    /// <summary>
    /// Serializes all lock-file access for an organization through that organization's SyncObject.
    /// The cache of per-organization state is guarded separately by a monitor on the dictionary
    /// itself, and that monitor is held only while an entry is looked up or created.
    /// </summary>
    public class LockItemsManager
    {
        /// <summary>
        /// Factory for one organization's lock state. GetOrganizationLock calls it at most once per
        /// orgId for the life of a manager, because the result is cached and never evicted.
        /// </summary>
        public interface IBuildOrganizationLock
        {
            LockItemsManager.OrganizationLockedItems Build(uint orgId);
        }

        /// <summary>
        /// File locations and the synchronization object for one organization. The manager must
        /// hold SyncObject around every read and write of these files, because each edit is a
        /// read-modify-write of the whole list.
        /// </summary>
        public class OrganizationLockedItems
        {
            internal readonly ILock SyncObject;
            /// <summary>
            /// A single file for the whole organization. Legacy entries are matched only by item
            /// GUID and carry no repository id, so every repository shares it.
            /// </summary>
            internal readonly string LegacyLockFilePath;

            internal OrganizationLockedItems(
                ILock syncObject,
                string legacyLockFilePath,
                string smartLocksDirectoryPath)
            {
                SyncObject = syncObject;
                LegacyLockFilePath = legacyLockFilePath;
                mSmartLocksDirectory = smartLocksDirectoryPath;
                // Passing "*" as the repository id to the same name formatter produces a wildcard
                // pattern. EnumerateFiles then matches every repository's smart lock file in the
                // directory, and only those.
                mSmartLocksFilePattern = LocksStorage.SmartLockFormat.GetSmartLockFileName("*");
            }

            /// <summary>
            /// Uses the same formatter as the wildcard pattern, so any file written here is later
            /// found by ListSmartLockFiles and can be mapped back to its repository by
            /// GetRepIdFromLocksFile.
            /// </summary>
            internal string GetSmartLockFilePath(RepId repId)
            {
                return Path.Combine(
                    mSmartLocksDirectory,
                    LocksStorage.SmartLockFormat.GetSmartLockFileName(repId.ToString()));
            }

            /// <summary>
            /// A missing directory yields an empty list, where Directory.EnumerateFiles would throw
            /// DirectoryNotFoundException. Sorting gives callers that walk every repository a
            /// stable order across calls.
            /// </summary>
            public List<string> ListSmartLockFiles()
            {
                if (!Directory.Exists(mSmartLocksDirectory))
                    return new List<string>(0);

                List<string> files = Directory
                    .EnumerateFiles(mSmartLocksDirectory, mSmartLocksFilePattern)
                    .ToList();

                files.Sort();

                return files;
            }

            /// <summary>
            /// Drops the last extension, then parses the text after the last '.'. For example, a
            /// name such as "locks.7.dat" becomes "locks.7", and "7" is parsed. A name with no '.'
            /// left, or one ending in '.', returns RepId.Invalid without calling the parser.
            /// </summary>
            internal static RepId GetRepIdFromLocksFile(string filePath)
            {
                string smartLocksFileName = Path.GetFileNameWithoutExtension(filePath);
                int separatorIndex = smartLocksFileName.LastIndexOf(SEPARATOR);

                if (separatorIndex == -1 || separatorIndex == smartLocksFileName.Length - 1)
                    return RepId.Invalid;

                var repIdStr = smartLocksFileName.Substring(separatorIndex + 1);
                return RepIdParser.FromString(repIdStr);
            }

            private const string SEPARATOR = ".";

            private readonly string mSmartLocksDirectory;
            private readonly string mSmartLocksFilePattern;
        }

        /// <summary>
        /// Both dependencies are kept for the life of the manager. The organization cache starts
        /// empty and is filled lazily.
        /// </summary>
        public LockItemsManager(
            IBuildOrganizationLock buildOrganizationLock,
            ISmartLocksEnabledForOrganization smartLocksEnabledForOrganization)
        {
            mSmartLocksEnabledForOrganization = smartLocksEnabledForOrganization;
            mOrganizationLock = buildOrganizationLock;
        }

        /// <summary>
        /// Under the organization lock, rejects the whole request if any requested item id already
        /// has an entry with the same destination branch, whatever that entry's status. Otherwise
        /// it stores the new entries. Unlike SmartLock, it does not consult the legacy file and
        /// does not handle retained entries.
        /// </summary>
        public void CreateSmartLocks(
            string organization,
            uint orgId,
            RepId repId,
            long dstBranchId,
            List<SmartLockItem> newLocks,
            SEID user,
            INameFromSeid nameFromSeid)
        {
            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                string smartLocksFile = organizationLock.GetSmartLockFilePath(repId);

                List<SmartLockItem> existingLocks = LocksStorage.SmartLockFormat.ReadLocks(smartLocksFile);

                // A set gives constant-time lookups while scanning existing entries. Duplicate
                // item ids among the new locks collapse to one key.
                var itemIdsToLock = new HashSet<long>(newLocks.Select(l => l.ItemId));
                List<CollidingLock> collidingLocks = new List<CollidingLock>();
                foreach (SmartLockItem existingLock in existingLocks)
                {
                    if (itemIdsToLock.Contains(existingLock.ItemId) &&
                        existingLock.DestinationBranchId == dstBranchId)
                        collidingLocks.Add(
                            new CollidingLock(
                                existingLock.ItemPath,
                                existingLock.User,
                                existingLock.WorkspaceName));
                }

                // The error is thrown before any write, so no new entry is stored when even one
                // collides. The failure is tracked first.
                if (collidingLocks.Count > 0)
                {
                    TrackEvent.TrackLockErrorAlreadyLocked(organization, user);
                    throw ItemsAlreadyLockedErrorBuilder.Build(collidingLocks, nameFromSeid);
                }

                // When the file already holds entries, only the new ones are appended. When it
                // holds none, the new list is itself the complete content.
                if (existingLocks.Count > 0)
                    LocksStorage.SmartLockFormat.AppendLocks(smartLocksFile, newLocks);
                else
                    LocksStorage.SmartLockFormat.SaveLocks(smartLocksFile, newLocks);
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        public void LegacyLock(
            string organization,
            uint orgId,
            RepId repId,
            List<SmartLockItem> locks,
            SEID user,
            INameFromSeid nameFromSeid)
        {
            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                // Legacy locks are matched purely by item GUID against the org-wide file. Existing
                // smart locks are not checked here.
                List<CollidingLock> collidingLocks = FindLegacyCollidingLocks(
                    locks.Select(l => l.ItemGuid),
                    organizationLock.LegacyLockFilePath);

                if (collidingLocks.Count > 0)
                {
                    TrackEvent.TrackLockErrorAlreadyLocked(organization, user);
                    throw ItemsAlreadyLockedErrorBuilder.Build(collidingLocks, nameFromSeid);
                }

                // We have to preserve the legacy behavior when legacy client locks an item, when user locks an
                // item the second time the previous lock is overwritten. To achieve this here we simply add
                // item locks without any checks to the end of locks file. When we read the file in the future,
                // for the same locked item, this newer (added at the end) lock will overwrite any older one.
                List<LegacyLockInfo> locksToAdd = LockInfoBuilder.BuildLegacyLockInfos(locks);
                LocksStorage.LegacyFormat.AddLocks(organizationLock.LegacyLockFilePath, locksToAdd);
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        /// <summary>
        /// The main lock path for the newer client. newLocks are fresh entries for destination
        /// branch dstBrId. retainedLocks maps item id to the revision the caller holds, for items
        /// that are to take over an existing Retained entry; brId becomes that entry's holder
        /// branch. Collisions from both stores are gathered first. In-memory changes to existing
        /// entries are only persisted when nothing collides.
        /// </summary>
        public void SmartLock(
            string organization,
            uint orgId,
            RepId repId,
            long dstBrId,
            long brId,
            List<SmartLockItem> newLocks,
            Dictionary<long, long> retainedLocks,
            string wkName,
            Guid wkGuid,
            SEID user,
            long utcTicks,
            INameFromSeid nameFromSeid)
        {
            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                string smartLocksFile = organizationLock.GetSmartLockFilePath(repId);

                // step 1 get actual locks for repId
                List<SmartLockItem> existingLocks = LocksStorage.SmartLockFormat.ReadLocks(smartLocksFile);

                bool bExistingLocksModified = false;

                // step 2 detect locks collisions
                var itemIdsToLock = new HashSet<long>(newLocks.Select(l => l.ItemId));
                List<CollidingLock> collidingLocks = new List<CollidingLock>();
                foreach (SmartLockItem existingLock in existingLocks)
                {
                    var existingLockDstBrId = existingLock.DestinationBranchId;

                    // Entries for other destination branches never conflict, so the same item can
                    // be locked independently toward different branches.
                    if (existingLockDstBrId != dstBrId)
                        continue;

                    // the itemId is going to be locked so it is a collision
                    if (itemIdsToLock.Contains(existingLock.ItemId))
                    {
                        collidingLocks.Add(
                            new CollidingLock(
                                existingLock.ItemPath,
                                existingLock.User,
                                existingLock.WorkspaceName));
                        continue;
                    }

                    // Let's see if it exists in the retained list
                    // Also we can hava a lock that although we want to lock it, another already temporary holds it so we continue
                    if (!retainedLocks.TryGetValue(existingLock.ItemId, out long holderRevisionId))
                        continue;

                    if (existingLock.Status == SmartLockItem.LockStatus.Locked)
                    {
                        collidingLocks.Add(
                            new CollidingLock(
                                existingLock.ItemPath,
                                existingLock.User,
                                existingLock.WorkspaceName));
                        continue;
                    }

                    // There was a lock that I remove but the user doesn't have it yet
                    if (holderRevisionId != existingLock.HolderRevisionId)
                    {
                        TrackEvent.TrackLockErrorRetainedOutOfDate(organization, user);
                        throw new CmException(
                            "ITEM_SMART_LOCK_RETAINED_OUT_OF_DATE",
                            existingLock.ItemPath,
                            $"rep:{repId}@br:{existingLock.HolderBranchId}",
                            $"rep:{repId}@br:{existingLock.DestinationBranchId}");
                    }

                    // This is a special case of a retain lock we have to overwrite
                    existingLock.Lock(user.Data, brId, utcTicks, wkName, wkGuid);
                    bExistingLocksModified = true;
                }

                // step 3: detect collisions against legacy locks
                collidingLocks.AddRange(FindLegacyCollidingLocks(
                    newLocks.Select(l => l.ItemGuid),
                    organizationLock.LegacyLockFilePath));

                // Throwing here discards any Lock calls made above, because the modified list is
                // never saved.
                if (collidingLocks.Count > 0)
                {
                    TrackEvent.TrackLockErrorAlreadyLocked(organization, user);
                    throw ItemsAlreadyLockedErrorBuilder.Build(collidingLocks, nameFromSeid);
                }

                // step 4: store locks for repId
                if (!bExistingLocksModified && existingLocks.Count > 0)
                    LocksStorage.SmartLockFormat.AppendLocks(smartLocksFile, newLocks);
                else
                {
                    existingLocks.AddRange(newLocks);
                    LocksStorage.SmartLockFormat.SaveLocks(smartLocksFile, existingLocks);
                }
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        /// <summary>
        /// Removes every legacy entry whose GUID is listed. Smart lock files are untouched.
        /// </summary>
        public void LegacyUnlock(uint orgId, Guid[] itemGuids)
        {
            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                CleanLegacyExistingLocks(itemGuids, organizationLock.LegacyLockFilePath);
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        /// <summary>
        /// Syncs smart locks on dstBrId with the file revisions found in resultCi. A Retained entry
        /// whose holder revision equals the item's revision in the tree is removed, because
        /// destination and holder now agree. Any other matching entry gets its destination revision
        /// set. For example, holder 40 with tree revision 40 is removed; tree revision 41 sets the
        /// destination to 41.
        /// </summary>
        public void UpdateDestinationRevisions(
            uint orgId,
            RepId repId,
            long dstBrId,
            TreeNode resultCi)
        {
            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                string filePath = organizationLock.GetSmartLockFilePath(repId);

                List<SmartLockItem> locks = LocksStorage.SmartLockFormat.ReadLocks(filePath);

                if (locks.Count == 0)
                    return;

                // Only non-directory revisions are cached, so entries for directories are never
                // updated here. An empty tree returns before any write.
                Dictionary<long, long> itemRevIdCache = BuildItemRevIdCacheForFiles(resultCi);

                if (itemRevIdCache.Count == 0)
                    return;

                bool locksModified = false;

                // Iterating backward lets RemoveAt delete the current entry without shifting the
                // indexes still to be visited.
                for (int i = locks.Count - 1; i >= 0; i--)
                {
                    SmartLockItem smartLock = locks[i];

                    if (!itemRevIdCache.TryGetValue(smartLock.ItemId, out long currentRevisionId))
                        continue;

                    if (smartLock.DestinationBranchId != dstBrId)
                        continue;

                    if (smartLock.Status == SmartLockItem.LockStatus.Retained &&
                        smartLock.HolderRevisionId == currentRevisionId)
                    {
                        locksModified = true;
                        locks.RemoveAt(i);
                        continue;
                    }

                    // Marked as modified even if the revision is unchanged, so the file is
                    // rewritten whenever any entry matches.
                    locksModified = true;
                    smartLock.UpdateDestinationRevision(currentRevisionId);
                }

                if (!locksModified)
                    return;

                LocksStorage.SmartLockFormat.SaveLocks(filePath, locks);
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        /// <summary>
        /// Applies an edit of type editLockType to the entries for lockItems. For unlock, checkin,
        /// undo, release and remove, matching legacy entries are removed first. If that accounts
        /// for every requested item, the smart file is not touched. Otherwise each smart entry that
        /// passes the branch filter and has a requested item id is removed, re-pointed at a new
        /// holder revision, released, or retained after checkin.
        /// </summary>
        public void SmartEditLocks(
            string organization,
            uint orgId,
            RepId repId,
            long destinationBrId,
            long holderBrId,
            LockRepItem[] lockItems,
            Guid wkGuid,
            Guid[] guids,
            SEID user,
            long utcTicks,
            EditLockType editLockType)
        {
            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                int legacyCleanedLocksCount = 0;

                if (editLockType == EditLockType.UnlockLegacy ||
                    editLockType == EditLockType.Checkin ||
                    editLockType == EditLockType.Undo ||
                    editLockType == EditLockType.Release ||
                    editLockType == EditLockType.Remove)
                {
                    legacyCleanedLocksCount = CleanLegacyExistingLocks(
                        guids, organizationLock.LegacyLockFilePath);
                }

                int smartValidationLocks = lockItems.Length;

                // For example, three lockItems and three removed legacy entries return here. The
                // count is of removed entries, compared against lockItems rather than guids.
                if (legacyCleanedLocksCount == smartValidationLocks)
                    return;

                // An UnlockLegacy request that reaches this point involves smart locks. It fails
                // with an upgrade message, but the legacy entries removed above are already saved
                // and stay removed.
                if (editLockType == EditLockType.UnlockLegacy)
                {
                    TrackEvent.TrackLockErrorUsingClientLegacyVersion(organization, user);
                    throw new Exception(
                        "The current operation tries to unlock some locked items. " +
                        "The new smart locks system cannot continue with your current client version. " +
                        "Please upgrade your client and retry the operation.");
                }

                string filePath = organizationLock.GetSmartLockFilePath(repId);

                List<SmartLockItem> locks = LocksStorage.SmartLockFormat.ReadLocks(filePath);

                if (locks.Count == 0)
                    return;

                // Item ids index the request. If an item id is repeated, the last LockRepItem
                // wins.
                Dictionary<long, LockRepItem> lockItemsToClean =
                    new Dictionary<long, LockRepItem>(lockItems.Length);
                foreach (LockRepItem lockRepItem in lockItems)
                    lockItemsToClean[lockRepItem.ItemId] = lockRepItem;

                for (int i = locks.Count - 1; i >= 0; i--)
                {
                    // iterate an list in a backward since we want to remove invalid items
                    SmartLockItem currentLock = locks[i];

                    // Entries outside the requested branches are skipped. The branch-matching rule
                    // is described on ShouldProcessLockForEdition.
                    if (!ShouldProcessLockForEdition(destinationBrId, holderBrId, currentLock))
                        continue;

                    if (!lockItemsToClean.TryGetValue(currentLock.ItemId, out LockRepItem lockRepItem))
                        continue;

                    // Remove deletes the entry whatever its status or workspace.
                    if (editLockType == EditLockType.Remove)
                    {
                        locks.RemoveAt(i);
                        continue;
                    }

                    // Only the holder revision moves, and the entry keeps its status. It is not
                    // removed even when the revisions now match.
                    if (editLockType == EditLockType.UpdateLockedRevision)
                    {
                        currentLock.UpdateHolderRevision(lockRepItem.RevId);
                        continue;
                    }

                    if (editLockType == EditLockType.Undo ||
                        editLockType == EditLockType.Checkin)
                    {
                        // An undo or checkin from one workspace leaves an entry made from another
                        // workspace unchanged, and only logs it. If either GUID is empty, the
                        // check is skipped.
                        if (wkGuid != Guid.Empty &&
                            currentLock.WorkspaceGuid != Guid.Empty && currentLock.WorkspaceGuid != wkGuid)
                        {
                            mLog.InfoFormat(
                                "Cannot unlock itemid:{0}@rep:{1}@org:{2} (wkid:{3}) item since it was " +
                                "locked from another workspace (wkname:{4}, wkid:{5}).",
                                currentLock.ItemId,
                                repId,
                                orgId,
                                wkGuid,
                                currentLock.WorkspaceName,
                                currentLock.WorkspaceGuid);
                            continue;
                        }
                    }

                    // The old client edits an item while the new client try to do an undo with a new checkin
                    // In this situation we need to remove or update the locks already validated
                    if (holderBrId == currentLock.DestinationBranchId &&
                        (editLockType == EditLockType.Checkin ||
                         currentLock.DestinationRevisionId == currentLock.HolderRevisionId))
                    {
                        locks.RemoveAt(i);
                        continue;
                    }

                    if (editLockType == EditLockType.Undo ||
                        editLockType == EditLockType.Release)
                    {
                        // Undo or release of an entry that is already Retained skips the revision
                        // check below, so the entry is kept as is.
                        if (currentLock.Status == SmartLockItem.LockStatus.Retained)
                            continue;

                        currentLock.ReleaseLock();
                    }
                    else
                    {
                        // A checkin on a branch other than the destination turns the entry into a
                        // retained record of the new holder branch, revision, path, user and time.
                        currentLock.RetainAfterCheckin(
                            user.Data, holderBrId, lockRepItem.RevId, lockRepItem.CmPath, utcTicks);
                    }

                    // After a release or retain, equal revisions mean the destination already has
                    // the holder's content, so the entry has nothing left to protect. For example,
                    // holder 40 and destination 40 is removed.
                    if (currentLock.DestinationRevisionId == currentLock.HolderRevisionId)
                        locks.RemoveAt(i);
                }

                // Saved unconditionally, even when no entry matched.
                LocksStorage.SmartLockFormat.SaveLocks(filePath, locks);
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        /// <summary>
        /// Removes entries on dstBranchId for the listed item ids, whatever their status. The file
        /// is saved only if the count dropped.
        /// </summary>
        public void RemoveLocksAfterDeleteInDestinationBranch(
            uint orgId,
            RepId repId,
            long dstBranchId,
            HashSet<long> itemIds)
        {
            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                string filePath = organizationLock.GetSmartLockFilePath(repId);

                List<SmartLockItem> locks = LocksStorage.SmartLockFormat.ReadLocks(filePath);

                if (locks.Count == 0)
                    return;

                int beforeCount = locks.Count;
                for (int i = locks.Count - 1; i >= 0; i--)
                {
                    SmartLockItem smartLock = locks[i];
                    if (smartLock.DestinationBranchId != dstBranchId)
                        continue;

                    if (!itemIds.Contains(smartLock.ItemId))
                        continue;

                    locks.RemoveAt(i);
                }

                if (beforeCount == locks.Count)
                    return;

                LocksStorage.SmartLockFormat.SaveLocks(filePath, locks);
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        /// <summary>
        /// Removes locks by item GUID from the legacy file and from every repository's smart file.
        /// It stops early when the legacy removals equal guids.Length, or when smart locks are
        /// disabled for the organization.
        /// </summary>
        public void RemoveLocks(uint orgId, Guid[] guids)
        {
            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                int legacyExistingLocks = CleanLegacyExistingLocks(
                    guids, organizationLock.LegacyLockFilePath);

                if (legacyExistingLocks == guids.Length)
                    return;

                if (!mSmartLocksEnabledForOrganization.IsEnabled(orgId))
                    return;

                HashSet<Guid> guidsToClean = new HashSet<Guid>(guids);

                List<string> locksFiles = organizationLock.ListSmartLockFiles();

                // Each repository file is read, filtered and rewritten independently, and only
                // when it lost an entry.
                foreach (string locksFile in locksFiles)
                {
                    bool hasModified = false;
                    List<SmartLockItem> locks = LocksStorage.SmartLockFormat.ReadLocks(locksFile);
                    for (int i = locks.Count - 1; i >= 0; i--)
                    {
                        if (!guidsToClean.Contains(locks[i].ItemGuid))
                            continue;

                        hasModified = true;
                        locks.RemoveAt(i);
                    }

                    if (!hasModified)
                        continue;

                    LocksStorage.SmartLockFormat.SaveLocks(locksFile, locks);
                }
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        /// <summary>
        /// Adjusts smart locks for deleting changeset csetId on brId. changedDiffs gives each
        /// changed item's deleted revision and its base. Any Locked entry on a changed item blocks
        /// the deletion. Retained entries have the deleted revision replaced by the base. The cache
        /// is built before the lock is taken, and ToDictionary throws ArgumentException if two
        /// diffs share an item id.
        /// </summary>
        public void UpdateSmartLocksForChangesetDeletion(
            uint orgId,
            RepId repId,
            long brId,
            long parentCsetBranchId,
            long csetId,
            List<Difference> changedDiffs,
            SEID user,
            INameFromSeid nameFromSeid)
        {
            Dictionary<long, Difference> changedCache =
                changedDiffs.ToDictionary(c => c.RevInfo.ItemId, c => c);

            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                string filePath = organizationLock.GetSmartLockFilePath(repId);

                List<SmartLockItem> locks = LocksStorage.SmartLockFormat.ReadLocks(filePath);

                if (locks.Count == 0)
                    return;

                List<CollidingLock> collidingLocks = new List<CollidingLock>();
                List<SmartLockItem> updateItems = new List<SmartLockItem>();

                // Second iteration. Detect colliding locks and acummulate items to update
                foreach (SmartLockItem lockItem in locks)
                {
                    // Only entries with brId as holder or destination branch, and only items the
                    // changeset changed, are affected.
                    if (lockItem.HolderBranchId != brId &&
                        lockItem.DestinationBranchId != brId)
                        continue;

                    // Doesn't change, continue with the next item
                    if (!changedCache.ContainsKey(lockItem.ItemId))
                        continue;

                    // Locked changes can produce a collision
                    if (lockItem.Status == SmartLockItem.LockStatus.Locked)
                    {
                        collidingLocks.Add(
                            new CollidingLock(
                                lockItem.ItemPath,
                                lockItem.User,
                                lockItem.WorkspaceName));
                        continue;
                    }

                    updateItems.Add(lockItem);
                }

                // The deletion is refused as a whole, and nothing is saved.
                if (collidingLocks.Count > 0)
                {
                    TrackEvent.TrackLockErrorCannotDeleteChangeset(orgId, user);
                    throw new CmException(
                        "CANNOT_DELETE_CHANGESET_ITEMS_LOCKED",
                        csetId,
                        ItemsAlreadyLockedErrorBuilder.GetLocksString(
                            collidingLocks, nameFromSeid));
                }

                // Third iteration. Update items
                foreach (SmartLockItem updateItem in updateItems)
                {
                    Difference changedItem = changedCache[updateItem.ItemId];

                    // Destination is checked before holder, so an entry matching both only has its
                    // destination moved. For example, destination 50 deleted with base 45 becomes
                    // 45. An entry matching neither is left unchanged but still counts as an
                    // update for the save decision.
                    if (updateItem.DestinationBranchId == brId &&
                        changedItem.RevInfo.Id == updateItem.DestinationRevisionId)
                    {
                        updateItem.UpdateDestinationRevision(changedItem.Base.Id);
                        continue;
                    }

                    if (updateItem.HolderBranchId == brId &&
                        changedItem.RevInfo.Id == updateItem.HolderRevisionId)
                    {
                        updateItem.UpdateHolderRevision(changedItem.Base.Id);
                        continue;
                    }
                }

                bool locksModified = false;
                // Set parent changeset branch
                if (brId != parentCsetBranchId)
                {
                    foreach (SmartLockItem lockItem in locks)
                    {
                        if (lockItem.HolderBranchId != brId)
                            continue;

                        lockItem.UpdateHolderBranch(parentCsetBranchId);
                        locksModified = true;
                    }
                }

                // Returns without saving only when no holder branch moved and no entry was
                // collected.
                if (!locksModified && updateItems.Count == 0)
                    return;

                // Retained entries whose revisions now match are dropped before saving.
                locks.RemoveAll(l =>
                    l.Status == SmartLockItem.LockStatus.Retained &&
                    l.DestinationRevisionId == l.HolderRevisionId);

                LocksStorage.SmartLockFormat.SaveLocks(filePath, locks);
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        /// <summary>
        /// Adjusts smart locks when changesets firstCsetId..lastCsetId move from srcBranchId to
        /// dstBranchId, with bSrcBranchRemoved set when the source branch goes away. A Locked entry
        /// held on the source blocks the move if its item changed or the branch is removed.
        /// Retained entries holding a moved revision follow it to the destination branch.
        /// </summary>
        public void UpdateSmartLocksForChangesetsMove(
            uint orgId,
            RepId repId,
            long srcBranchId,
            long dstBranchId,
            long firstCsetId,
            long lastCsetId,
            List<Difference> changedDiffs,
            bool bSrcBranchRemoved,
            SEID user,
            INameFromSeid nameFromSeid)
        {
            Dictionary<long, Difference> changedCache =
                changedDiffs.ToDictionary(c => c.RevInfo.ItemId, c => c);

            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                string filePath = organizationLock.GetSmartLockFilePath(repId);

                List<SmartLockItem> locks = LocksStorage.SmartLockFormat.ReadLocks(filePath);

                if (locks.Count == 0)
                    return;

                List<CollidingLock> collidingLocks = new List<CollidingLock>();
                List<SmartLockItem> updateItems = new List<SmartLockItem>();

                // Second iteration. Detect colliding locks and acummulate items to update
                foreach (SmartLockItem lockItem in locks)
                {
                    // Only entries held on the source branch are examined here.
                    if (lockItem.HolderBranchId != srcBranchId)
                        continue;

                    bool hasChanged = changedCache.ContainsKey(lockItem.ItemId);
                    bool isLocked = lockItem.Status == SmartLockItem.LockStatus.Locked;

                    if (isLocked && (hasChanged || bSrcBranchRemoved))
                    {
                        collidingLocks.Add(
                            new CollidingLock(
                                lockItem.ItemPath,
                                lockItem.User,
                                lockItem.WorkspaceName));
                        continue;
                    }

                    if (!hasChanged)
                        continue;

                    updateItems.Add(lockItem);
                }

                if (collidingLocks.Count > 0)
                {
                    TrackEvent.TrackLockErrorCannotMoveChangeset(orgId, user);
                    throw new CmException(
                        "CANNOT_MOVE_CHANGESETS_ITEMS_LOCKED",
                        firstCsetId, lastCsetId,
                        ItemsAlreadyLockedErrorBuilder.GetLocksString(
                            collidingLocks, nameFromSeid));
                }

                // Third iteration. Update lock items
                bool locksModified = false;
                foreach (SmartLockItem updateItem in updateItems)
                {
                    Difference changedItem = changedCache[updateItem.ItemId];

                    // Only an entry whose holder revision is exactly the moved revision follows
                    // it. Other changed items keep their holder branch, though they still count as
                    // an update for the save decision.
                    if (changedItem.RevInfo.Id == updateItem.HolderRevisionId)
                    {
                        updateItem.UpdateHolderBranch(dstBranchId);
                        locksModified = true;
                        continue;
                    }
                }

                // Fourth iteration. Fix inconsistences in the branch holder for branches that do not change in cache
                foreach (SmartLockItem lockItem in locks)
                {
                    // With the source branch removed, every remaining entry held there must move.
                    // Locked ones would already have collided, so these are the non-Locked
                    // entries.
                    if (bSrcBranchRemoved && lockItem.HolderBranchId == srcBranchId)
                    {
                        lockItem.UpdateHolderBranch(dstBranchId);
                        locksModified = true;
                    }

                    if (lockItem.Status != SmartLockItem.LockStatus.Locked)
                        continue;

                    // Locked entries whose BeforeLockHolderBranchIdForWriting is the source branch
                    // get it re-pointed when the branch is removed or their holder revision moved.
                    if (lockItem.BeforeLockHolderBranchIdForWriting != srcBranchId)
                        continue;

                    // If the branch changeset was removed we need to update the before lock holder
                    if (bSrcBranchRemoved || IsHolderRevisionMoved(lockItem, changedCache))
                    {
                        lockItem.UpdateBeforeLockHolderBranch(dstBranchId);
                        locksModified = true;
                    }
                }

                if (!locksModified && updateItems.Count == 0)
                    return;

                // Fifth iteration. Cleanup the smart locks retained that aren't neccesary
                locks.RemoveAll(lockItem =>
                    lockItem.Status == SmartLockItem.LockStatus.Retained &&
                    lockItem.HolderBranchId == lockItem.DestinationBranchId);

                LocksStorage.SmartLockFormat.SaveLocks(filePath, locks);
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        /// <summary>
        /// With an invalid repId, lists every legacy entry with -1 placeholders and then, if smart
        /// locks are enabled, every repository's smart entries without a branch filter. With a
        /// valid repId, returns only that repository's smart entries filtered by
        /// destinationBranchId, and no legacy ones. options filters only smart entries; legacy ones
        /// are always reported as Locked.
        /// </summary>
        public List<LockInfo> ListLocks(
            uint orgId,
            RepId repId,
            ListLockOptions options,
            long destinationBranchId)
        {
            // since legacy clients doesn't know about repId we can only return the legacy locks stored
            // in the file. this should be changed in the future
            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                List<LockInfo> lockInfos = new List<LockInfo>();

                if (repId.Equals(RepId.Invalid))
                {
                    List<LegacyLockInfo> legacyLocks =
                        LocksStorage.LegacyFormat.ReadLocks(organizationLock.LegacyLockFilePath);

                    foreach (LegacyLockInfo legacyLockInfo in legacyLocks)
                    {
                        lockInfos.Add(
                            new LockInfo(
                                RepId.Invalid,
                                -1,
                                legacyLockInfo.ItemLock.ItemGuid,
                                -1,
                                -1,
                                -1,
                                -1,
                                LockInfo.LockStatus.Locked,
                                legacyLockInfo.ItemLock.CmPath,
                                legacyLockInfo.SEIDData,
                                legacyLockInfo.WkName,
                                Guid.Empty,
                                -1));
                    }
                }

                // It the org isn't enabled we don't have a smart string file yet
                if (!mSmartLocksEnabledForOrganization.IsEnabled(orgId))
                    return lockInfos;

                // Returning inside try still runs the finally block, so the organization lock is
                // released.
                if (!repId.Equals(RepId.Invalid))
                    return ReadLockInfosFromFile(
                        orgId,
                        repId,
                        organizationLock.GetSmartLockFilePath(repId),
                        options,
                        destinationBranchId);

                foreach (string file in organizationLock.ListSmartLockFiles())
                {
                    // Each file's repository comes from its name. A name that cannot be parsed is
                    // reported with RepId.Invalid.
                    repId = OrganizationLockedItems.GetRepIdFromLocksFile(file);
                    lockInfos.AddRange(ReadLockInfosFromFile(orgId, repId, file, options, -1));
                }

                return lockInfos;
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        /// <summary>
        /// Reads under the organization lock so the read never sees a file halfway through a
        /// rewrite by another method.
        /// </summary>
        public List<SmartLockItem> ListSmartLocks(uint orgId, RepId repId)
        {
            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                return LocksStorage.SmartLockFormat.ReadLocks(
                    organizationLock.GetSmartLockFilePath(repId));
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        public List<SmartLockItem> FindSmartLocksForHolderBranchId(
            uint orgId,
            RepId repId,
            long holderBrId,
            HashSet<long> itemIds)
        {
            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                return LocksStorage.SmartLockFormat.FindLocksForHolderBranchId(
                    itemIds,
                    holderBrId,
                    organizationLock.GetSmartLockFilePath(repId));
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        /// <summary>
        /// Clears the legacy file and every repository's smart file for one organization, while
        /// holding its lock.
        /// </summary>
        public void CleanStorage(uint orgId)
        {
            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                LocksStorage.CleanStorageFile(organizationLock.LegacyLockFilePath);

                List<string> locksFiles = organizationLock.ListSmartLockFiles();

                foreach (string locksFile in locksFiles)
                {
                    LocksStorage.CleanStorageFile(locksFile);
                }
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        public void CleanRepository(uint orgId, RepId repId)
        {
            OrganizationLockedItems organizationLock = GetOrganizationLock(orgId);

            organizationLock.SyncObject.Acquire();

            try
            {
                LocksStorage.CleanStorageFile(organizationLock.GetSmartLockFilePath(repId));
            }
            finally
            {
                organizationLock.SyncObject.Release();
            }
        }

        /// <summary>
        /// Holds the dictionary monitor for the whole loop and takes each organization's SyncObject
        /// inside it. Elsewhere that monitor is released before any SyncObject is acquired, so the
        /// shown code nests them in only this order.
        /// </summary>
        internal void CleanAllOrganizationsStorageForTesting()
        {
            lock (mOrganizationLocksStorages)
            {
                foreach (OrganizationLockedItems organizationLock in mOrganizationLocksStorages.Values)
                {
                    organizationLock.SyncObject.Acquire();

                    try
                    {
                        LocksStorage.CleanStorageFile(organizationLock.LegacyLockFilePath);
                        List<string> locksFiles = organizationLock.ListSmartLockFiles();

                        foreach (string locksFile in locksFiles)
                            LocksStorage.CleanStorageFile(locksFile);

                    }
                    finally
                    {
                        organizationLock.SyncObject.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Both ids at -1 select every entry. Otherwise an entry qualifies by holder or by
        /// destination. For example, destination 7 and holder 3 select entries held on 3 or
        /// destined for 7.
        /// </summary>
        static bool ShouldProcessLockForEdition(
            long destinationBrId, long holderBrId, SmartLockItem currentLock)
        {
            if (destinationBrId == -1 && holderBrId == -1)
                return true;

            return currentLock.HolderBranchId == holderBrId ||
                   currentLock.DestinationBranchId == destinationBrId;
        }

        /// <summary>
        /// Look-up and creation happen under one monitor, so each orgId gets exactly one instance
        /// and every caller shares its SyncObject. Build runs while the monitor is held, blocking
        /// other organizations' look-ups until it returns.
        /// </summary>
        OrganizationLockedItems GetOrganizationLock(uint orgId)
        {
            lock (mOrganizationLocksStorages)
            {
                OrganizationLockedItems organizationLock;
                if (mOrganizationLocksStorages.TryGetValue(orgId, out organizationLock))
                    return organizationLock;

                organizationLock = mOrganizationLock.Build(orgId);

                mOrganizationLocksStorages.Add(orgId, organizationLock);

                return organizationLock;
            }
        }

        /// <summary>
        /// Every legacy entry whose GUID is requested produces a collision. A GUID locked several
        /// times in the file therefore yields several collisions.
        /// </summary>
        static List<CollidingLock> FindLegacyCollidingLocks(
            IEnumerable<Guid> itemsToLock, string locksFilePath)
        {
            List<LegacyLockInfo> existingLocks =
                LocksStorage.LegacyFormat.ReadLocks(locksFilePath);

            var itemsToLockSet = new HashSet<Guid>(itemsToLock);

            var collidingLocks = new List<CollidingLock>();
            foreach (LegacyLockInfo existingLock in existingLocks)
            {
                if (!itemsToLockSet.Contains(existingLock.ItemLock.ItemGuid))
                    continue;

                collidingLocks.Add(
                    new CollidingLock(
                        existingLock.ItemLock.CmPath,
                        existingLock.SEIDData,
                        existingLock.WkName));
            }

            return collidingLocks;
        }

        /// <summary>
        /// Returns the number of removed entries, not distinct GUIDs. For example, a GUID appended
        /// twice counts 2. The file is saved only when something was removed.
        /// </summary>
        static int CleanLegacyExistingLocks(
            IEnumerable<Guid> itemsToClean, string locksFilePath)
        {
            List<LegacyLockInfo> existingLocks =
                LocksStorage.LegacyFormat.ReadLocks(locksFilePath);

            HashSet<Guid> itemsToCleanSet = new HashSet<Guid>(itemsToClean);

            int cleanedCount = 0;
            for (int i = existingLocks.Count - 1; i >= 0; i--)
            {
                if (itemsToCleanSet.Contains(existingLocks[i].ItemLock.ItemGuid))
                {
                    cleanedCount++;
                    existingLocks.RemoveAt(i);
                }
            }

            if (cleanedCount > 0)
                LocksStorage.LegacyFormat.SaveLocks(locksFilePath, existingLocks);

            return cleanedCount;
        }

        /// <summary>
        /// A destinationBranchId of -1 disables the branch filter. The OnlyLocked option drops
        /// non-Locked entries, and any status other than Locked is reported as Retained.
        /// </summary>
        static List<LockInfo> ReadLockInfosFromFile(
            uint orgId,
            RepId repId,
            string file,
            ListLockOptions options,
            long destinationBranchId)
        {
            List<SmartLockItem> locks = LocksStorage.SmartLockFormat.ReadLocks(file);

            List<LockInfo> lockInfos = new List<LockInfo>();
            foreach (SmartLockItem lockItem in locks)
            {
                if (destinationBranchId != -1 &&
                    destinationBranchId != lockItem.DestinationBranchId)
                    continue;

                if (IsOnlyLockedSet(options) && lockItem.Status != SmartLockItem.LockStatus.Locked)
                    continue;

                LockInfo.LockStatus status = lockItem.Status == SmartLockItem.LockStatus.Locked ?
                    LockInfo.LockStatus.Locked : LockInfo.LockStatus.Retained;

                lockInfos.Add(
                    new LockInfo(
                        repId,
                        lockItem.ItemId,
                        lockItem.ItemGuid,
                        lockItem.DestinationBranchId,
                        lockItem.DestinationRevisionId,
                        lockItem.HolderBranchId,
                        lockItem.HolderRevisionId,
                        status,
                        lockItem.ItemPath,
                        lockItem.User,
                        lockItem.WorkspaceName,
                        lockItem.WorkspaceGuid,
                        lockItem.UtcTicks));
            }

            return lockInfos;
        }

        /// <summary>
        /// Breadth-first walk mapping item id to revision id for every non-directory node.
        /// Directory nodes, and nodes without RevInfo, are descended into when they have children.
        /// A null tree or one without children yields an empty map. A repeated item id keeps the
        /// last revision visited.
        /// </summary>
        static Dictionary<long, long> BuildItemRevIdCacheForFiles(TreeNode tree)
        {
            Dictionary<long, long> cache = new Dictionary<long, long>();

            if (tree == null || !tree.HasChildren)
                return cache;

            var visitNodes = new Queue<TreeNode>();
            visitNodes.Enqueue(tree);

            while (visitNodes.Count > 0)
            {
                TreeNode currentNode = visitNodes.Dequeue();
                foreach (TreeNode childNode in currentNode.Children)
                {
                    if (childNode.RevInfo != null &&
                        childNode.RevInfo.Type != EnumRevisionType.enDirectory)
                    {
                        cache[childNode.RevInfo.ItemId] = childNode.RevInfo.Id;
                        continue;
                    }

                    if (childNode.HasChildren)
                        visitNodes.Enqueue(childNode);
                }
            }

            return cache;
        }

        /// <summary>
        /// True only when the item changed and its moved revision is exactly the entry's holder
        /// revision.
        /// </summary>
        static bool IsHolderRevisionMoved(
            SmartLockItem lockItem, Dictionary<long, Difference> changedCache)
        {
            if (!changedCache.TryGetValue(lockItem.ItemId, out Difference changedItem))
                return false;

            return changedItem.RevInfo.Id == lockItem.HolderRevisionId;
        }

        /// <summary>
        /// A bit-flag test, so OnlyLocked is honored when combined with other options.
        /// </summary>
        static bool IsOnlyLockedSet(ListLockOptions options)
        {
            return (options & ListLockOptions.OnlyLocked) == ListLockOptions.OnlyLocked;
        }

        /// <summary>
        /// The per-organization cache. It also serves as the monitor that serializes look-up and
        /// creation. Entries are never removed.
        /// </summary>
        readonly Dictionary<uint, OrganizationLockedItems> mOrganizationLocksStorages =
            new Dictionary<uint, OrganizationLockedItems>();

        readonly IBuildOrganizationLock mOrganizationLock;
        readonly ISmartLocksEnabledForOrganization mSmartLocksEnabledForOrganization;

        /// <summary>
        /// Receives the info message for unlocks refused because of a workspace mismatch.
        /// </summary>
        static readonly ILog mLog =
            LogManager.GetLogger("Lock");
    }
}
