/*
 * Read-only changeset mapping: foreign revision by changeset id, the reverse lookup, and all
 * mapped ids.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public interface IReadonlyChangesetStorage
    {
        string GetForeignRevision(long csetId);
        List<long> GetAllChangesetIdsMapped();
        long GetChangesetId(string rev);
    }
}
