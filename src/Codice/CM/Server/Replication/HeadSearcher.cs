/*
 * Finds the head changesets in a set of replicated connections. A changeset is a head when it has
 * no children and none of its outgoing merge links leads to another changeset in the same set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.CM.Server.Replication
{
    internal class HeadSearcher
    {
        internal HeadSearcher(ReplicationConnectionsData connections)
        {
            mConnections = connections;
        }

        internal IList<Guid> GetHeads()
        {
            IList<Guid> heads = new List<Guid>();

            foreach (Guid cset in mConnections.Changesets.Keys)
            {
                if (mConnections.Children.ContainsKey(cset))
                    continue;

                if (IsMerged(cset))
                    continue;

                heads.Add(cset);
            }

            return heads;
        }

        private bool IsMerged(Guid cset)
        {
            List<ReplicatedMergeLink> mergeLinksFrom;

            if (!mConnections.LinksFrom.TryGetValue(cset, out mergeLinksFrom))
                return false;

            // A merge into a changeset outside the set does not count, so a changeset merged only
            // outward can still be a head.
            foreach (ReplicatedMergeLink mergeLink in mergeLinksFrom)
            {
                if (mConnections.Changesets.ContainsKey(mergeLink.DstCsetGUID))
                    return true;
            }

            return false;
        }

        ReplicationConnectionsData mConnections;
    }
}
