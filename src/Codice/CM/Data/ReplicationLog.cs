/*
 * Replication records: a source server and repository, and a log entry with time, owner, source
 * reference and package flag, both built on DataObjectBase.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public sealed class ReplicationSource : DataObjectBase
    {
        public string Server;
        public string Repository;
    }

    public sealed class ReplicationLog : DataObjectBase
    {
        public DateTime TimeStamp;
        public SEID Owner;
        public long FIdOwner;
        public long FidReplicationSource;
        public bool bPackage;
    }
}
