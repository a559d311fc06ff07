/*
 * Maintains each organization's access-token allowlist as rows of integer identity ids in a
 * memory-mapped storage file. Every public operation first records repository write activity, then
 * gets the file through GetInitializedAllowlistFile, which seeds an empty file with the everyone
 * identity. Identities are turned into ids by a SeidStore built from the constructor's
 * dependencies; rows are appended by the writer, or located by the reader and deleted by offset.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using DatalayerFs.Caches;
using DatalayerFs.WritingActivity;
using DatalayerFs.Serializers;
using DatalayerFs.FindConditions;

namespace DatalayerFs
{
    class AccessTokenAllowlistStore : IAccessTokenAllowListStore
    {
        internal AccessTokenAllowlistStore(
            ISequences sequences,
            StorageFiles storageFiles,
            SeidCache seidCache,
            SeidActivator seidActivator,
            ILockPerOrganization seidCreationLock,
            RegisterWritingActivity registerWritingActivity)
        {
            mStorageFiles = storageFiles;
            mRegisterWritingActivity = registerWritingActivity;
            mSeidStore = new SeidStore(
                sequences, storageFiles, seidCache,
                seidActivator, seidCreationLock);
        }

        void IAccessTokenAllowListStore.AddAllowedSeids(uint orgId, HashSet<SEID> seids)
        {
            // The null check makes activity registration optional when no register was supplied.
            mRegisterWritingActivity?.ForRepositories(orgId);

            IMemoryMappedStorageFile allowlistFile = GetInitializedAllowlistFile(orgId);

            List<int> seidIds = new List<int>();
            foreach(SEID seid in seids)
            {
                // Identities with no stored id yet get one created here, so adding always works
                // with ids.
                seidIds.Add(mSeidStore.GetOrCreateRepositoriesSeid(orgId, seid,
                    UserCreationControl.Active.DontForce));
            }

            AccessTokenAllowlistWriter.Write(seidIds, allowlistFile);
        }

        void IAccessTokenAllowListStore.RemoveAllowedSeids(uint orgId, HashSet<SEID> seids)
        {
            mRegisterWritingActivity?.ForRepositories(orgId);

            IMemoryMappedStorageFile allowlistFile = GetInitializedAllowlistFile(orgId);

            HashSet<int> seidIds = new HashSet<int>();
            foreach(SEID seid in seids)
            {
                // Removal also goes through GetOrCreate, so an unknown identity gets an id even
                // though it is only being removed; the set feeds the membership test in the
                // condition.
                seidIds.Add(mSeidStore.GetOrCreateRepositoriesSeid(orgId, seid,
                    UserCreationControl.Active.DontForce));
            }

            List<int> offsets = AccessTokenAllowlistReader.FindOffsets(
                new SeidInAllowlistCondition(seidIds), allowlistFile);
            ObjectRemover.DeleteMany(offsets, allowlistFile);
        }

        void IAccessTokenAllowListStore.RemoveAllAllowedSeids(uint orgId)
        {
            mRegisterWritingActivity?.ForRepositories(orgId);

            IMemoryMappedStorageFile allowlistFile = GetInitializedAllowlistFile(orgId);

            List<int> offsets = AccessTokenAllowlistReader.FindOffsets(
                null, allowlistFile);
            ObjectRemover.DeleteMany(offsets, allowlistFile);
        }

        private IMemoryMappedStorageFile GetInitializedAllowlistFile(uint orgId)
        {
            IMemoryMappedStorageFile allowlistFile =
                mStorageFiles.GetAccessTokenAllowlistFile(orgId);

            // Only an empty file is seeded; a file that already has rows is returned unchanged.
            if (!AccessTokenAllowlistReader.IsEmpty(allowlistFile))
                return allowlistFile;

            int seidIdForEveryone = mSeidStore.GetOrCreateRepositoriesSeid(
                orgId, SEIDConsts.EVERYBODY_SEID, UserCreationControl.Active.DontForce);

            // Seeds the everyone identity as the default entry for a new allowlist.
            AccessTokenAllowlistWriter.WriteRowIfFileIsEmpty(allowlistFile, seidIdForEveryone);

            return allowlistFile;
        }

        private readonly StorageFiles mStorageFiles;
        private readonly RegisterWritingActivity mRegisterWritingActivity;
        private readonly SeidStore mSeidStore;
    }
}
