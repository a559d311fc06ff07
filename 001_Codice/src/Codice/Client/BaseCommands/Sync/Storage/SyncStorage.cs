using System;
using System.Collections.Generic;
using System.IO;

using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    /// <summary>
    /// The sync mappings of one repository: changesets to foreign revisions, and branches and
    /// tags to foreign references. Mappings saved here are written to the repository storage
    /// folder; Close writes any pending ones.
    /// </summary>
    public class SyncStorage
    {
        public IRevisionTranslator RevisionResolver;

        public static SyncStorage BuildSyncStorage(
            string type, string organization, Guid repGuid)
        {
            return BuildSyncStorage(type, organization, repGuid, 0);
        }

        public static SyncStorage BuildSyncStorage(
            string type, string organization, Guid repGuid, int csetsWriteBlock)
        {
            SyncStorage result = new SyncStorage(type, organization, repGuid, csetsWriteBlock);
            result.LoadMappings();
            return result;
        }

        public static IReadonlyChangesetStorage GetReadonlyChangesetStorage(
            string type, string organization, Guid repGuid)
        {
            ChangesetStorage result = new ChangesetStorage(
                SyncStorageFolder.GetRepositoryStorageFolder(type, organization, repGuid), 0);
            result.Initialize();
            return result;
        }

        public void SaveGitPulledChangesetMapping(long csetId, GitCommit commit)
        {
            mChangesetStorage.SaveMapping(csetId, commit.Revision);
        }

        public void SaveGitPushedChangesetMapping(long csetId, string commitSha)
        {
            mChangesetStorage.SaveMapping(csetId, commitSha);
        }

        public void SaveBranchMapping(long brId, string reference, long csetId)
        {
            mReferenceStorage.SaveMapping(brId, reference, csetId);
        }

        public void SaveTagMapping(long markerId, string tagName, long csetId)
        {
            mReferenceStorage.SaveMapping(markerId, tagName, csetId);
        }

        public TranslatedForeignReference GetBranchMapping(long brId)
        {
            return mReferenceStorage.GetMapping(brId);
        }

        public TranslatedForeignReference GetTagMapping(long markerId)
        {
            return mReferenceStorage.GetMapping(markerId);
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

        public string GetStorageFolder()
        {
            return mRepStorageFolder;
        }

        /// <summary>
        /// The folder is created on first request, so callers always get an existing path.
        /// </summary>
        public string GetObjectsFolder()
        {
            string objectsFolder = Path.Combine(mRepStorageFolder, OBJECTS_FOLDER);
            if (!Directory.Exists(objectsFolder))
                Directory.CreateDirectory(objectsFolder);

            return objectsFolder;
        }

        public void Close()
        {
            mChangesetStorage.Flush();
        }

        SyncStorage(string type, string organization, Guid repGuid, int csetsWriteBlock)
        {
            mRepStorageFolder = SyncStorageFolder.GetRepositoryStorageFolder(
                type, organization, repGuid);

            mChangesetStorage = new ChangesetStorage(mRepStorageFolder, csetsWriteBlock);
            mReferenceStorage = new ReferenceStorage(mRepStorageFolder);
        }

        void LoadMappings()
        {
            mChangesetStorage.Initialize();
            mReferenceStorage.Initialize();
        }

        readonly string mRepStorageFolder;

        readonly ChangesetStorage mChangesetStorage;
        readonly ReferenceStorage mReferenceStorage;

        const string OBJECTS_FOLDER = "objects";
    }
}
