/*
 * Holds the common starting changeset, or null for a fresh package, along with the missing
 * changeset ids.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    public class MissingReplicationChangesets
    {
        public ReplicatedChangesetInfo InitialCommonChangeset;
        public long[] MissingChangesets;
    }
}
