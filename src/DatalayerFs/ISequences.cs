using Codice.CM.Common;

namespace DatalayerFs
{
    /// <summary>
    /// The id counters of the storage: the global one for repositories and, per repository, the
    /// object, ACL, changeset and shelve counters.
    /// </summary>
    internal interface ISequences
    {
        int GetNextRepositoriesObjectId();

        int GetNextRepositoriesObjectIds(int count);

        int GetNextRepositoryObjectId(uint orgId, RepId repId);

        int GetNextRepositoryObjectIds(uint orgId, RepId repId, int count);

        int GetNextRepositoryObjectIdForBulkOperation(uint orgId, RepId repId);

        void MakePersistentRepositoryObjectIdAfterBulkOperation(uint orgId, RepId repId);

        int GetNextRepositoryAclId(uint orgId, RepId repId);

        int GetNextRepositoryAclIds(uint orgId, RepId repId, int count);

        int GetNextChangesetId(uint orgId, RepId repId);

        int GetNextChangesetIds(uint orgId, RepId repId, int count);

        void NotifyLastUsedChangesetId(uint orgId, RepId repId, int csetId);

        int GetNextShelveId(uint orgId, RepId repId);
    }
}
