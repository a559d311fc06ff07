/*
 * Creates and updates SEID rows, the security identities stored either in one repository's SEID
 * file or in the organization-wide repositories SEID file. It keeps SeidCache, SeidActivator and
 * the permission cache in step with those files. Lookups check SeidCache first. Creation goes
 * through CreateSeid or CreateRepositoriesSeid, which take the per-organization creation lock and
 * check the cache again. They then ask UserCreationControl for the status the new row may have,
 * draw an id from ISequences, write the row, and only then register it in the cache and the
 * activator.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using SecurityManager.CheckPerm;
using Codice.CM.Server;
using Codice.CM.Data;
using System.Collections.Generic;
using Codice.LogWrapper;
using System.IO.Compression;

namespace DatalayerFs
{
    internal class SeidStore : ISeidStore
    {
        internal SeidStore(
            ISequences sequences,
            StorageFiles storageFiles,
            SeidCache seidCache,
            SeidActivator seidActivator,
            ILockPerOrganization seidCreationLock)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mSeidActivator = seidActivator;
            mSyncCreationLock = seidCreationLock;
        }

        void ISeidStore.CreateActiveSeidForTesting(RepId repId, SEID seid)
        {
            // Uses organization 0 and Force, unlike the other public creators, which pass the
            // caller's organization and DontForce.
            CreateSeid(0, repId, seid, UserCreationControl.SeidStatus.Active, UserCreationControl.Active.Force);
        }

        void ISeidStore.CreateActiveSeidForImport(uint orgId, RepId repId, SEID seid)
        {
            CreateSeid(orgId, repId, seid, UserCreationControl.SeidStatus.Active, UserCreationControl.Active.DontForce);
        }

        void ISeidStore.CreateInactiveSeid(uint orgId, RepId repId, SEID seid)
        {
            CreateSeid(orgId, repId, seid, UserCreationControl.SeidStatus.Inactive, UserCreationControl.Active.DontForce);
        }

        void ISeidStore.CreateSeidsForPush(uint orgId, RepId repId, List<SEID> seids)
        {
            // Each SEID is created on its own; ones already cached keep their existing id, so a
            // SEID repeated in the list produces a single row.
            foreach (SEID seid in seids)
            {
                CreateSeid(orgId, repId, seid, UserCreationControl.SeidStatus.Active, UserCreationControl.Active.DontForce);
            }
        }

        void ISeidStore.UpdateSeidData(uint orgId, SEID oldSeid, string newDataValue)
        {
            // Rewrites the SEID's data in every repository of the organization first, clearing
            // each repository's cache right after its file changes, then does the same for the
            // repositories file.
            foreach (RepId repId in RepositoryQuery.GetRepIdList(orgId, null, mStorageFiles))
            {
                LockedStorageFile repFile = mStorageFiles.GetRepositorySeidFile(orgId, repId);
                SeidWriter.UpdateData(oldSeid, newDataValue, repFile);
                mSeidCache.ClearRepositoryCache(orgId, repId);
            }

            LockedStorageFile repositoriesFile = mStorageFiles.GetRepositoriesSeidFile(orgId);

            SeidWriter.UpdateData(oldSeid, newDataValue, repositoriesFile);

            mSeidCache.ClearRepositoriesCache(orgId);
            // The activator and permission cache are cleared last, after both kinds of files hold
            // the new data.
            mSeidActivator.Clear(orgId);
            PermissionCache.Get(orgId).Clear();
        }

        internal int GetOrCreateRepositoriesSeid(uint orgId, SEID user, UserCreationControl.Active active)
        {
            // A null user is looked up and created as EVERYBODY_SEID.
            if (user == null)
            {
                user = SEIDConsts.EVERYBODY_SEID;
            }

            int seidId;

            // A cache hit returns without taking the creation lock; a miss falls through to the
            // locked create, which checks the cache again.
            if (mSeidCache.TryRepositoriesGetSeidId(
                orgId, user, out seidId))
            {
                return seidId;
            }

            return CreateRepositoriesSeid(
                orgId, user, UserCreationControl.SeidStatus.Active, active);
        }

        internal int GetOrCreateSeid(
            uint orgId, RepId repId, SEID user, UserCreationControl.Active active)
        {
            if (user == null)
            {
                user = SEIDConsts.EVERYBODY_SEID;
            }

            int seidId;

            if (mSeidCache.TryGetRepositorySeidId(orgId, repId, user, out seidId))
            {
                return seidId;
            }

            return CreateSeid(orgId, repId, user, UserCreationControl.SeidStatus.Active, active);
        }

        internal int CreateRepositoriesSeid(
            uint orgId,
            SEID seid,
            UserCreationControl.SeidStatus requested,
            UserCreationControl.Active active)
        {
            // The lock is per organization, so creation in one organization does not block
            // another, and the repeated cache check below keeps two threads that both missed from
            // writing two rows for the same SEID.
            mSyncCreationLock.Acquire(orgId);

            try
            {
                int seidId;

                if (mSeidCache.TryRepositoriesGetSeidId(orgId, seid, out seidId))
                {
                    return seidId;
                }

                UserCreationControl.SeidStatus actual;

                // The status actually granted comes back in actual and can differ from the
                // requested one; only actual decides whether the row is written and registered as
                // active.
                UserCreationControl.CanCreateSeid(orgId, mSeidActivator,
                    ServerSettings.Get().GetMaxUserNumber(), seid, requested, active, out actual);

                // Repositories-level rows take their ids from the single repositories counter,
                // which takes no organization.
                seidId = mSequences.GetNextRepositoriesObjectId();

                SeidWriter.Write(new SeidRow(
                    seidId,
                    seid.Data,
                    seid.IsGroup,
                    actual == UserCreationControl.SeidStatus.Active),
                    mStorageFiles.GetRepositoriesSeidFile(orgId));

                // The cache and activator are updated only after the row is written, so if
                // SeidWriter throws, neither holds an entry for the new SEID.
                mSeidCache.SetRepositoriesSeid(orgId, seidId, seid);

                mSeidActivator.AddNewSeid(orgId, seid, (actual == UserCreationControl.SeidStatus.Active));
                return seidId;
            }
            finally
            {
                mSyncCreationLock.Release(orgId);
            }
        }

        internal int CreateSeid(
            uint orgId,
            RepId repId,
            SEID seid,
            UserCreationControl.SeidStatus requestedStatus,
            UserCreationControl.Active active)
        {
            mSyncCreationLock.Acquire(orgId);

            try
            {
                int seidId;

                if (mSeidCache.TryGetRepositorySeidId(orgId, repId, seid, out seidId))
                {
                    return seidId;
                }

                UserCreationControl.SeidStatus actual;

                UserCreationControl.CanCreateSeid(orgId, mSeidActivator,
                    ServerSettings.Get().GetMaxUserNumber(), seid, requestedStatus, active, out actual);

                // Per-repository rows use the repository's object-id sequence.
                seidId = mSequences.GetNextRepositoryObjectId(orgId, repId);

                SeidWriter.Write(new SeidRow(
                    seidId,
                    seid.Data,
                    seid.IsGroup,
                    actual == UserCreationControl.SeidStatus.Active),
                    mStorageFiles.GetRepositorySeidFile(orgId, repId));

                mSeidCache.SetRepositorySeid(orgId, repId, seidId, seid);

                // The activator is told the organization only, so it learns of the SEID whichever
                // repository it was created in.
                mSeidActivator.AddNewSeid(orgId, seid, (actual == UserCreationControl.SeidStatus.Active));
                return seidId;
            }
            finally
            {
                mSyncCreationLock.Release(orgId);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        readonly ISequences mSequences;
        readonly StorageFiles mStorageFiles;
        readonly SeidActivator mSeidActivator;
        readonly SeidCache mSeidCache;
        readonly ILockPerOrganization mSyncCreationLock;
    }
}
