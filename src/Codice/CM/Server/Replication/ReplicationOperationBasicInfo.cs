/*
 * Mutable struct bundling repository, branch, replication log entry id and an untyped branch list
 * for one replication operation.
 */
using System.Collections;
using Codice.CM.Common;

namespace Codice.CM.Server.Replication
{
    public struct ReplicationOperationBasicInfo
    {
        public RepositoryInfo repInfo;
        public BranchInfo brInfo;
        public long replicationLogEntryId;
        public IList branches;
    }
}
