/*
 * Collects three related lists for a repository in a fixed order: links, link realizations and
 * revision merges. Links and link realizations are recorded in the replicated-objects set before
 * they are written, while revision merges are only written. Each list is serialized right after it
 * is fetched and its size is copied into the matching info field, so the package contents follow
 * this sequence.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class LinksCloner
    {
        internal LinksCloner(
            IClonerQuery clonerQuery,
            ReplicatedObjects replicatedObjects,
            ICancelableProcess cancelableProcess)
        {
            mClonerQuery = clonerQuery;
            mReplicatedObjects = replicatedObjects;
            mCancelableProcess = cancelableProcess;
        }

        internal void FetchLinks(
            uint orgId,
            RepId repId,
            PackageWriter writer,
            ReplicatedDataInfo info)
        {
            List<LinkInfo> links = mClonerQuery.GetAllLinks(orgId, repId, mCancelableProcess);
            ReplicatedObjectBuilder.StoreReplicatedObjects<LinkInfo>(links, mReplicatedObjects);

            writer.SerializeLinks(links);
            info.CreatedLinks = links.Count;

            // Link realizations are fetched only after the links have been written, keeping links
            // ahead of their realizations in the package.
            List<ReplicatedLinkRealization> linkReals =
                mClonerQuery.GetAllLinkRealizations(orgId, repId, mCancelableProcess);

            ReplicatedObjectBuilder.StoreReplicatedObjects<ReplicatedLinkRealization>(linkReals, mReplicatedObjects);

            writer.SerializeLinkReals(linkReals);
            info.CreatedLinkReals = linkReals.Count;

            // Revision merges go straight to the writer and are not added to the
            // replicated-objects set.
            List<ReplicatedRevisionMerge> revMerges =
                mClonerQuery.GetAllRevisionMerges(orgId, repId, mCancelableProcess);

            writer.SerializeRevisionMerges(revMerges);
            info.CreatedRevisionMerges = revMerges.Count;
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ICancelableProcess mCancelableProcess;
    }
}
