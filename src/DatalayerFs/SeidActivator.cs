/*
 * Keeps, per organization, two in-memory sets of user SEIDs: the active ones and the inactive
 * ones. They are built from the organization-wide seid file plus each repository's seid file. Most
 * operations get or build the organization's OrganizationUsers entry from the caches container and
 * take its lock. They then rebuild the sets when those were never built or when the multi-instance
 * control file reports a reset, and only after that read or change them. Changes signal the
 * control file so other instances rebuild, and activation changes are also written back into the
 * seid files. Groups, the everybody SEID and the owner SEID are left out everywhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using Codice.Utils;

namespace DatalayerFs
{
    internal class SeidActivator : ISeidActivator
    {
        internal SeidActivator(
            StorageFiles storageFiles,
            SeidCache seidCache,
            ShareFolder shareFolder,
            CachesContainer cachesContainer,
            bool bIsMultiInstance)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mCachesContainer = cachesContainer;

            // In multi-instance mode each organization entry gets a lock and a reset control file
            // under the share folder, so server instances sharing storage can coordinate.
            // Otherwise it gets an in-memory lock and a null control file, which makes
            // IsCacheUpToDate depend only on whether the sets exist and turns UpdateEditionDate
            // into a no-op.
            mBuilder =
                bIsMultiInstance ?
                (Func<uint, OrganizationUsers>)((uint orgId) => new OrganizationUsers(
                    new MultiInstanceLock(
                        shareFolder.GetOrganizationLockPathForObject(orgId, "seidactivator")),
                    new MultiInstanceResetControlFile(
                        shareFolder.GetControlPathForCache(orgId, "seidactivator")))) :
                (uint orgId) => new OrganizationUsers(new StandardMemoryLock(), null);
        }

        /// <summary>
        /// Records a newly created SEID in the cached sets only; no seid file is touched here.
        /// TryGetOrganizationCache is used instead of building an entry, so when the organization
        /// has no entry yet nothing is recorded, and the sets are later built from the files on
        /// first access.
        /// </summary>
        internal void AddNewSeid(
            uint orgId, SEID seid, bool bActive)
        {
            if (!IsValidUser(seid))
                return;

            OrganizationUsers organizationUsers;
            if (!mCachesContainer.TryGetOrganizationCache<OrganizationUsers>(
                    orgId, CachesContainer.OrganizationCache.SeidActivator, out organizationUsers))
                return;

            organizationUsers.SyncLock.Acquire();

            try
            {
                // A freshly built entry has null sets, so the rebuild must happen before the Add
                // below or the Add would hit a null set.
                if (!IsCacheUpToDate(organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                // Marks the control file so other instances treat their copies as stale and
                // rebuild on their next access; this instance has just rebuilt, so its own copy
                // stays current.
                UpdateEditionDate(organizationUsers.MultiIntanceEditionControlFile);

                if (bActive)
                    organizationUsers.ActiveUsers.Add(seid);
                else
                    organizationUsers.InactiveUsers.Add(seid);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        /// <summary>
        /// Merges the seids of a repository back into the organization's sets. Where the repository
        /// file disagrees with the organization's current status, the repository file is rewritten
        /// to match.
        /// </summary>
        internal void AddUsersFromReconnectedRepo(uint orgId, RepId repId)
        {
            OrganizationUsers organizationUsers = GetOrganizationUsers(
                orgId, mBuilder, mCachesContainer);

            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                UpdateEditionDate(organizationUsers.MultiIntanceEditionControlFile);

                UpdateReconnectedRepositorySeidsStatus(orgId, repId,
                    organizationUsers.ActiveUsers, organizationUsers.InactiveUsers);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        internal void Clear(uint orgId)
        {
            mCachesContainer.ClearOrganizationCache(
                orgId, CachesContainer.OrganizationCache.SeidActivator);
        }

        /// <summary>
        /// A missing seid directory or file is tolerated only when the repository no longer exists,
        /// that is, when the lookup returns an empty row. In that case the method logs, sets
        /// content to null and returns false. If the repository still exists, the original
        /// exception is rethrown with its stack intact.
        /// </summary>
        internal static bool TryReadRepositorySeids(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            out SeidReader.ContentInfo content)
        {
            try
            {
                content = SeidReader.ReadAllContent(
                    storageFiles.GetRepositorySeidFile(orgId, repId));
                return true;
            }
            catch (Exception ex)
            when (ex is DirectoryNotFoundException || ex is FileNotFoundException)
            {
                RepositoryRow repositoryRow = RepositoryQuery.GetRepositoryByRepId(
                    orgId, repId, storageFiles);

                if (!RepositoryRow.IsEmpty(ref repositoryRow))
                    throw;

                mLog.DebugFormat(
                    "Skipping the seids of deleted repository {0} in organization {1}: {2}",
                    repId.Id, orgId, ex.Message);

                content = null;
                return false;
            }
        }

        /// <summary>
        /// Order matters: rebuild if stale, signal other instances, check the configured maximum
        /// user number, then move the SEID between the sets and finally update the files. Because
        /// the check comes first, a check that throws leaves both the sets and the files unchanged.
        /// </summary>
        void ISeidActivator.ActivateUser(uint orgId, SEID user)
        {
            if (!IsValidUser(user))
                return;

            OrganizationUsers organizationUsers = GetOrganizationUsers(orgId, mBuilder, mCachesContainer);
            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                UpdateEditionDate(organizationUsers.MultiIntanceEditionControlFile);

                UserCreationControl.CheckCanActivateSeid(orgId, this, ServerSettings.Get().GetMaxUserNumber(), user);
                organizationUsers.InactiveUsers.Remove(user);
                organizationUsers.ActiveUsers.Add(user);

                // Writes the new flag into the organization-wide seid file and into every
                // repository seid file listed for the organization.
                SetUserActivationStatusInAllRepos(orgId, user, true);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        void ISeidActivator.DeactivateUser(uint orgId, SEID user)
        {
            if (!IsValidUser(user))
                return;

            OrganizationUsers organizationUsers = GetOrganizationUsers(orgId, mBuilder, mCachesContainer);
            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                UpdateEditionDate(organizationUsers.MultiIntanceEditionControlFile);

                // The deactivation check runs before any change, so if it throws, the sets and
                // files stay as they were.
                UserCreationControl.CheckCanDeactivateSeid(orgId, this, user);
                organizationUsers.ActiveUsers.Remove(user);
                organizationUsers.InactiveUsers.Add(user);

                SetUserActivationStatusInAllRepos(orgId, user, false);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        /// <summary>
        /// Read-only query, so the control file is not notified, though a stale cache is still
        /// rebuilt first.
        /// </summary>
        bool ISeidActivator.IsActiveUser(uint orgId, SEID user)
        {
            if (!IsValidUser(user))
                return false;

            OrganizationUsers organizationUsers = GetOrganizationUsers(orgId, mBuilder, mCachesContainer);
            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                return organizationUsers.ActiveUsers.Contains(user);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        bool ISeidActivator.IsInactiveUser(uint orgId, SEID user)
        {
            if (!IsValidUser(user))
                return false;

            OrganizationUsers organizationUsers = GetOrganizationUsers(orgId, mBuilder, mCachesContainer);
            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                return organizationUsers.InactiveUsers.Contains(user);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        /// <summary>
        /// Returns the size of the active set after a rebuild, if one is needed; groups and the
        /// everybody and owner SEIDs are never in it.
        /// </summary>
        int ISeidActivator.GetNumActiveUsers(uint orgId)
        {
            OrganizationUsers organizationUsers = GetOrganizationUsers(orgId, mBuilder, mCachesContainer);
            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                return organizationUsers.ActiveUsers.Count;
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        int ISeidActivator.GetNumInactiveUsers(uint orgId)
        {
            OrganizationUsers organizationUsers = GetOrganizationUsers(orgId, mBuilder, mCachesContainer);
            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                return organizationUsers.InactiveUsers.Count;
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        SEID[] ISeidActivator.GetAllActiveUsers(uint orgId)
        {
            OrganizationUsers organizationUsers = GetOrganizationUsers(orgId, mBuilder, mCachesContainer);
            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                // Returns a copy, so callers can iterate after the lock is released while other
                // threads keep changing the set.
                return new List<SEID>(organizationUsers.ActiveUsers).ToArray();
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        SEID[] ISeidActivator.GetAllInactiveUsers(uint orgId)
        {
            OrganizationUsers organizationUsers = GetOrganizationUsers(orgId, mBuilder, mCachesContainer);
            organizationUsers.SyncLock.Acquire();

            try
            {
                if (!IsCacheUpToDate(organizationUsers.ActiveUsers, organizationUsers.MultiIntanceEditionControlFile))
                    UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);

                return new List<SEID>(organizationUsers.InactiveUsers).ToArray();
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        /// <summary>
        /// Rebuilds unconditionally, whatever the control file says, and does not notify other
        /// instances.
        /// </summary>
        void ISeidActivator.InitializeFromAllRepositories(uint orgId)
        {
            OrganizationUsers organizationUsers = GetOrganizationUsers(orgId, mBuilder, mCachesContainer);
            organizationUsers.SyncLock.Acquire();
            try
            {
                UpdateCache(orgId, organizationUsers, mStorageFiles, mSeidCache);
            }
            finally
            {
                organizationUsers.SyncLock.Release();
            }
        }

        /// <summary>
        /// Reads the repository file through ReadAllContent directly, so a missing file throws here
        /// rather than being skipped. It then reinitializes that repository's id-to-SEID cache from
        /// the rows it just read. Each valid row is resolved to its SEID through that cache and
        /// handled by whether the row is active.
        /// </summary>
        private void UpdateReconnectedRepositorySeidsStatus(
            uint orgId, RepId repId, HashSet<SEID> activeUsers, HashSet<SEID> inactiveUsers)
        {
            SeidReader.ContentInfo seidRowsContent = SeidReader.ReadAllContent(
                mStorageFiles.GetRepositorySeidFile(orgId, repId));

            ThreadSafeBidirectionalCache<int, SEID> cachedSeids = mSeidCache.InitializeRepositorySeidsCache(
                orgId, repId, seidRowsContent.Seids,
                seidRowsContent.Length, seidRowsContent.LastWriteUtcTime);

            for (int i = 0; i < seidRowsContent.Seids.Count; i++)
            {
                SeidRow seidRow = seidRowsContent.Seids[i];
                if (!IsValidUser(ref seidRow))
                    continue;

                // The cache was just initialized from these same rows, so looking up the row id
                // yields that row's SEID.
                cachedSeids.TryGetDirect(seidRow.Id, out SEID seid);

                if (!seidRow.IsActive)
                {
                    UpdateReconnectedRepositoryInactiveUserStatus(
                        orgId, repId, seid, activeUsers, inactiveUsers, mStorageFiles);
                    continue;
                }

                UpdateReconnectedRepositoryActiveUserStatus(
                    orgId, repId, seid, activeUsers, inactiveUsers);
            }
        }

        /// <summary>
        /// An active row from the reconnected repository. If the organization already counts the
        /// user as active, nothing changes. If the organization has the user as inactive, the
        /// organization wins and the repository row is rewritten to inactive. An unknown user goes
        /// through CanCreateSeid with DontForce: if the result is Active the user joins the active
        /// set. Otherwise, for example when the maximum user number is already reached, the row is
        /// rewritten to inactive and the user joins the inactive set.
        /// </summary>
        private void UpdateReconnectedRepositoryActiveUserStatus(
            uint orgId,
            RepId repId,
            SEID user,
            HashSet<SEID> activeUsers,
            HashSet<SEID> inactiveUsers)
        {
            if (activeUsers.Contains(user))
                return;

            if (inactiveUsers.Contains(user))
            {
                SetUserActivationStatus(
                    user, false, mStorageFiles.GetRepositorySeidFile(orgId, repId));
                return;
            }

            UserCreationControl.SeidStatus seidStatus;

            UserCreationControl.CanCreateSeid(orgId, this,
                ServerSettings.Get().GetMaxUserNumber(), user,
                UserCreationControl.SeidStatus.Active,
                UserCreationControl.Active.DontForce, out seidStatus);

            if (seidStatus == UserCreationControl.SeidStatus.Active)
            {
                activeUsers.Add(user);
                return;
            }

            SetUserActivationStatus(
                user, false, mStorageFiles.GetRepositorySeidFile(orgId, repId));

            inactiveUsers.Add(user);
        }

        /// <summary>
        /// An inactive row from the reconnected repository. A user already inactive is left alone,
        /// and an unknown user joins the inactive set. A user the organization has as active keeps
        /// that status, and the repository row is rewritten to active.
        /// </summary>
        private static void UpdateReconnectedRepositoryInactiveUserStatus(
            uint orgId,
            RepId repId,
            SEID user,
            HashSet<SEID> activeUsers,
            HashSet<SEID> inactiveUsers,
            StorageFiles storageFiles)
        {
            if (inactiveUsers.Contains(user))
                return;

            if (!activeUsers.Contains(user))
            {
                inactiveUsers.Add(user);
                return;
            }

            SetUserActivationStatus(
                user, true, storageFiles.GetRepositorySeidFile(orgId, repId));
        }

        /// <summary>
        /// The organization-wide file is written first, then each repository file. Files where the
        /// SEID is absent or already holds the flag are left unwritten by SetUserActivationStatus.
        /// </summary>
        private void SetUserActivationStatusInAllRepos(
            uint orgId, SEID seid, bool isActive)
        {
            SetUserActivationStatus(seid, isActive,
                mStorageFiles.GetRepositoriesSeidFile(orgId));

            RepId[] repIdList = RepositoryQuery.GetRepIdList(
                orgId, null, mStorageFiles).ToArray();

            foreach (RepId repId in repIdList)
            {
                SetUserActivationStatus(seid, isActive,
                    mStorageFiles.GetRepositorySeidFile(orgId, repId));
            }
        }

        /// <summary>
        /// The local reset time is recorded before the rebuild, so this rebuild counts as having
        /// seen the latest reset. On first use the two sets are created. Afterwards they are
        /// cleared and refilled in place, keeping the same HashSet instances.
        /// </summary>
        private void UpdateCache(
            uint orgId,
            OrganizationUsers organizationUsers,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            if (organizationUsers.MultiIntanceEditionControlFile != null)
                organizationUsers.MultiIntanceEditionControlFile.UpdateLocalResetTime();

            if (organizationUsers.ActiveUsers == null)
            {
                organizationUsers.ActiveUsers = new HashSet<SEID>();
                organizationUsers.InactiveUsers = new HashSet<SEID>();
                FillCache(orgId, organizationUsers.ActiveUsers,
                    organizationUsers.InactiveUsers, mStorageFiles, mSeidCache);
                return;
            }

            organizationUsers.ActiveUsers.Clear();
            organizationUsers.InactiveUsers.Clear();
            FillCache(orgId, organizationUsers.ActiveUsers,
                organizationUsers.InactiveUsers, mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// Loads the organization-wide seid file first, then every listed repository's file,
        /// refreshing the SeidCache id maps for each file along the way. Each file's length and
        /// last write time are passed on with its rows. A repository whose seid file is missing
        /// because the repository was deleted is skipped through TryReadRepositorySeids.
        /// </summary>
        private static void FillCache(
            uint orgId,
            HashSet<SEID> activeUsers,
            HashSet<SEID> inactiveUsers,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            SeidReader.ContentInfo seidRowsContent = SeidReader.ReadAllContent(
                storageFiles.GetRepositoriesSeidFile(orgId));

            ThreadSafeBidirectionalCache<int, SEID> cachedSeids = seidCache.InitializeRepositoriesSeidsCache(
                orgId, seidRowsContent.Seids,
                seidRowsContent.Length, seidRowsContent.LastWriteUtcTime);

            AddSeids(seidRowsContent.Seids, cachedSeids, activeUsers, inactiveUsers);

            RepId[] repIdList = RepositoryQuery.GetRepIdList(orgId, null, storageFiles).ToArray();

            foreach (RepId repId in repIdList)
            {
                // On false, seidRowsContent is null; the continue keeps it out of the cache and
                // set updates below.
                if (!TryReadRepositorySeids(
                        orgId, repId, storageFiles, out seidRowsContent))
                    continue;

                cachedSeids = seidCache.InitializeRepositorySeidsCache(
                    orgId, repId, seidRowsContent.Seids,
                    seidRowsContent.Length, seidRowsContent.LastWriteUtcTime);

                AddSeids(seidRowsContent.Seids, cachedSeids, activeUsers, inactiveUsers);
            }
        }

        /// <summary>
        /// Adds each valid row's SEID to the active or inactive set according to the row flag. A
        /// SEID already present in the target set is not added twice.
        /// </summary>
        private static void AddSeids(
            List<SeidRow> seidRows,
            ThreadSafeBidirectionalCache<int, SEID> cachedSeids,
            HashSet<SEID> activeUsers,
            HashSet<SEID> inactiveUsers)
        {
            for (int i = 0; i < seidRows.Count; i++)
            {
                SeidRow seidRow = seidRows[i];
                if (!IsValidUser(ref seidRow))
                    continue;

                cachedSeids.TryGetDirect(seidRow.Id, out SEID seid);

                if (seidRow.IsActive)
                    activeUsers.Add(seid);
                else
                    inactiveUsers.Add(seid);
            }
        }

        /// <summary>
        /// Finds the row's byte offset by SEID data and group flag. An offset of -1 means the SEID
        /// is not in this file, so nothing is written. A row that already holds the requested flag
        /// is also left alone; only a differing row is rewritten in place at that offset.
        /// </summary>
        static void SetUserActivationStatus(SEID seid, bool isActive, LockedStorageFile file)
        {
            SeidRow seidRow;
            long offset = SeidReader.ReadOffset(
                new FindBySeidData(seid.Data, seid.IsGroup), out seidRow, file);

            if (offset == -1 || seidRow.IsActive == isActive)
                return;

            SeidWriter.UpdateActivationStatus(isActive, offset, file);
        }

        /// <summary>
        /// Null sets mean the entry was never built, so it is stale. With no control file, as in
        /// single-instance mode, built sets are always current. Otherwise they are current unless
        /// the control file reports that a reset is needed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool IsCacheUpToDate(HashSet<SEID> activeUsers, MultiInstanceResetControlFile controlFile)
        {
            if (activeUsers == null)
                return false;

            return controlFile == null ||
                !controlFile.IsResetNeeded();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void UpdateEditionDate(MultiInstanceResetControlFile controlFile)
        {
            if (controlFile == null)
                return;

            controlFile.NotifyReset();
        }

        /// <summary>
        /// Groups and the everybody and owner SEIDs are not counted as users.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool IsValidUser(SEID seid)
        {
            if (seid.IsGroup)
                return false;

            return !seid.Equals(SEIDConsts.EVERYBODY_SEID) &&
                !seid.Equals(SEIDConsts.OWNER_SEID);
        }

        /// <summary>
        /// Same rule as the SEID overload, applied to a stored row; only the Data is compared
        /// against the constants.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool IsValidUser(ref SeidRow seidRow)
        {
            if (seidRow.IsGroup)
                return false;

            return !seidRow.Data.Equals(SEIDConsts.EVERYBODY_SEID.Data) &&
                !seidRow.Data.Equals(SEIDConsts.OWNER_SEID.Data);
        }

        /// <summary>
        /// The container calls the builder when the organization has no entry yet, so the returned
        /// entry may still have null sets until UpdateCache fills them.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static OrganizationUsers GetOrganizationUsers(
            uint orgId,
            Func<uint, OrganizationUsers> builder,
            CachesContainer cachesContainer)
        {
            return cachesContainer.GetOrganizationCache<OrganizationUsers>(
                orgId, CachesContainer.OrganizationCache.SeidActivator, builder);
        }

        /// <summary>
        /// Per-organization state kept in the caches container. ActiveUsers and InactiveUsers stay
        /// null until the first UpdateCache, and are read and changed only while SyncLock is held.
        /// The control file is null in single-instance mode.
        /// </summary>
        internal class OrganizationUsers
        {
            internal readonly ILock SyncLock;
            internal readonly MultiInstanceResetControlFile MultiIntanceEditionControlFile;

            internal HashSet<SEID> ActiveUsers;
            internal HashSet<SEID> InactiveUsers;

            internal OrganizationUsers(
                ILock syncLock, MultiInstanceResetControlFile multiIntanceEditionControlFile)
            {
                SyncLock = syncLock;
                MultiIntanceEditionControlFile = multiIntanceEditionControlFile;
            }
        }

        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
        readonly CachesContainer mCachesContainer;
        /// <summary>
        /// Factory passed to the caches container to create an organization's entry on first
        /// access.
        /// </summary>
        readonly Func<uint, OrganizationUsers> mBuilder;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
