/*
 * Creates, changes and removes secured paths in a repository's secured-paths file. A single
 * SeidStore, built in the constructor, turns owners into stored ids. After a create or an update,
 * the repository object ACL cache is given the row's ACL. Update and delete first load the
 * existing row by id and throw when it is absent.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using Codice.CM.Server;

namespace DatalayerFs
{
    internal class SecuredPathStore : ISecuredPathStore
    {
        internal SecuredPathStore(
            ISequences sequences, StorageFiles storageFiles,
            SeidCache seidCache, SeidActivator seidActivator,
            AclIdCache aclIdCache, ILockPerOrganization seidCreationLock)
        {
            mSequencer = sequences;
            mStorageFiles = storageFiles;

            mSeidStore = new SeidStore(
                sequences, storageFiles, seidCache, seidActivator, seidCreationLock);

            mAclIdCache = aclIdCache;
        }

        /// <summary>
        /// A new row gets a fresh id from the sequence, the current time in ticks and an empty
        /// affected-branch list; the cache entry is keyed by that new id.
        /// </summary>
        long ISecuredPathStore.CreateSecuredPath(
            uint orgId, RepId repId, string path, string tag, long aclId, SEID owner)
        {
            SecuredPathRow row = new SecuredPathRow(
                mSequencer.GetNextRepositoryObjectId(orgId, repId),
                mSeidStore.GetOrCreateSeid(orgId, repId, owner, UserCreationControl.Active.Force),
                (int)aclId,
                SystemDateTime.GetDateTime().Ticks,
                path,
                tag,
                new int[0]);

            SecuredPathWriter.Write(ref row,
                mStorageFiles.GetRepositorySecuredPathsFile(orgId, repId));

            mAclIdCache.UpdateRepositoryObjectAclId(orgId, repId, row.Id, row.AclId);
            return row.Id;
        }

        /// <summary>
        /// Path and tag always come from the info, while the ACL written to the cache is the one
        /// already stored in the row.
        /// </summary>
        void ISecuredPathStore.UpdateSecuredPath(
            uint orgId, SecuredPathInfo securedPathInfo, Codice.CM.Server.SecuredPathBranchEntry[] securedPathBranchEntries, SEID user)
        {
            LockedStorageFile file =
                mStorageFiles.GetRepositorySecuredPathsFile(orgId, securedPathInfo.RepId);

            SecuredPathRow row = GetExistingSecuredPath((int)securedPathInfo.Id, file);

            row.Path = securedPathInfo.Path;
            row.Tag = securedPathInfo.Tag;
            // A null entry array leaves the stored branches as they are, while an empty array
            // clears them; branch ids are narrowed to int.
            if (securedPathBranchEntries != null)
            {
                row.AffectedBranches = new int[securedPathBranchEntries.Length];
                for (int i = 0; i < securedPathBranchEntries.Length; i++)
                {
                    row.AffectedBranches[i] = (int)securedPathBranchEntries[i].BranchId;
                }
            }

            SecuredPathWriter.Update(ref row, file);
            mAclIdCache.UpdateRepositoryObjectAclId(orgId, securedPathInfo.RepId, row.Id, row.AclId);
        }

        void ISecuredPathStore.DeleteSecuredPath(
            uint orgId, SecuredPathInfo securedPathInfo, SEID user)
        {
            LockedStorageFile file = mStorageFiles.GetRepositorySecuredPathsFile(
                orgId, securedPathInfo.RepId);

            // Loading the row first makes an unknown id throw before the writer is reached.
            SecuredPathWriter.Delete(
                GetExistingSecuredPath((int)securedPathInfo.Id, file).Id, 
                file);
        }

        /// <summary>
        /// The branch id is narrowed to int before it is handed to the writer with the repository's
        /// secured-paths file.
        /// </summary>
        void ISecuredPathStore.RemoveBranchReferences(uint orgId, RepId repId, long brId)
        {
            SecuredPathWriter.DeleteBranchReferences(
                (int)brId, 
                mStorageFiles.GetRepositorySecuredPathsFile(orgId, repId));
        }

        /// <summary>
        /// Reads the first row with this id and throws a general Exception naming the id when the
        /// reader returns the empty row.
        /// </summary>
        SecuredPathRow GetExistingSecuredPath(int id, LockedStorageFile file)
        {
            SecuredPathRow row = SecuredPathReader.ReadFirst(
                new FindBySecuredPathId(id),
                file);

            if (SecuredPathRow.IsEmpty(ref row))
            {
                throw new System.Exception(string.Format(
                    "Secured path with ID {0} not found.", id));
            }

            return row;
        }

        ISequences mSequencer;
        StorageFiles mStorageFiles;
        SeidStore mSeidStore;
        AclIdCache mAclIdCache;
    }
}
