/*
 * Opens the sync storage folder of one repository and loads its changeset and reference mappings
 * for lookups. Build is the only way to create an instance: the private constructor resolves the
 * folder and builds both stores, then Build calls LoadMappings before returning. Branch and tag
 * lookups both read the same ReferenceStorage, so they share one id space.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class ReadonlySyncStorage
    {
        /// <summary>
        /// Not assigned anywhere in this class.
        /// </summary>
        public IRevisionTranslator RevisionResolver;

        public static ReadonlySyncStorage Build(
            string type,
            string organization,
            Guid repGuid)
        {
            // Passes 0 as the changeset write block.
            ReadonlySyncStorage syncStorage = new ReadonlySyncStorage(
                type, organization, repGuid, 0);

            syncStorage.LoadMappings();

            return syncStorage;
        }

        public TranslatedForeignReference GetTagMapping(long markerId)
        {
            return mReferenceStorage.GetMapping(markerId);
        }

        public TranslatedForeignReference GetBranchMapping(long brId)
        {
            return mReferenceStorage.GetMapping(brId);
        }

        public long GetChangesetMapping(string commit)
        {
            return mChangesetStorage.GetChangesetId(commit);
        }

        public string GetChangesetMapping(long csetId)
        {
            return mChangesetStorage.GetForeignRevision(csetId);
        }

        public bool HasChangesetMapping(long csetId)
        {
            return mChangesetStorage.HasChangesetMapping(csetId);
        }

        public List<long> GetAllChangesetIdsMapped()
        {
            return mChangesetStorage.GetAllChangesetIdsMapped();
        }

        /// <summary>
        /// Returns the objects subfolder of the repository storage folder, creating it on first
        /// use.
        /// </summary>
        public string GetObjectsFolder()
        {
            string objectsFolder = Path.Combine(mRepStorageFolder, OBJECTS_FOLDER);
            if (!Directory.Exists(objectsFolder))
                Directory.CreateDirectory(objectsFolder);

            return objectsFolder;
        }

        private ReadonlySyncStorage(
            string type,
            string organization,
            Guid repGuid,
            int csetsWriteBlock)
        {
            mRepStorageFolder = SyncStorageFolder.GetRepositoryStorageFolder(
                type, organization, repGuid);

            mChangesetStorage = new ChangesetStorage(
                mRepStorageFolder, csetsWriteBlock);

            mReferenceStorage = new ReferenceStorage(mRepStorageFolder);
        }

        void LoadMappings()
        {
            mChangesetStorage.Initialize();
            mReferenceStorage.Initialize();
        }

        string mRepStorageFolder;

        ChangesetStorage mChangesetStorage;
        ReferenceStorage mReferenceStorage;

        const string OBJECTS_FOLDER = "objects";
    }
}
