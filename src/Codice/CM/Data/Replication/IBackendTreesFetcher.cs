/*
 * Fetches the trees of a list of changesets in one repository and passes them to a tree replicator
 * and a package writer, together with baseChangeset and a transaction id.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Data.Replication
{
    public interface IBackendTreesFetcher
    {
        void FetchChangesetTrees(uint orgId, RepId repId, List<ChangesetInfo> csets,
            ITreeRevisionsReplicator replicator, PackageWriter packageWriter, long baseChangeset,
            Guid trId);
    }
}
