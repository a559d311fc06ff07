/*
 * Clones three related kinds of data in a fixed order: links, then link realizations, then
 * revision merges. Each set is queried, written to the package and counted in ReplicatedDataInfo
 * before the next set is queried. Links are recorded in ReplicatedObjects with their ACL id, while
 * link realizations are recorded without one.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal static class CloneLinks
    {
        internal static void Fetch(
            uint orgId,
            RepId repId,
            IClonerQuery clonerQuery,
            CachedSeidQuery cachedSeidQuery,
            ReplicatedObjects replicatedObjects,
            PackageWriter writer,
            ReplicatedDataInfo info,
            ICancelableProcess cancelableProcess)
        {
            List<LinkInfo> links = clonerQuery.GetAllLinks(orgId, repId, cancelableProcess);

            foreach (LinkInfo link in links)
            {
                replicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithAcl(
                        link.Id,
                        link.GUID,
                        cachedSeidQuery.GetRepositorySeidId(link.Owner),
                        link.FIdAcl));
            }

            writer.SerializeLinks(links);

            // Each count is stored right after its set is written, so an exception in a later
            // phase leaves the earlier counts already set.
            info.CreatedLinks = links.Count;

            List<ReplicatedLinkRealization> linkReals =
                clonerQuery.GetAllLinkRealizations(orgId, repId, cancelableProcess);

            foreach (ReplicatedLinkRealization linkReal in linkReals)
            {
                replicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(
                        linkReal.Id,
                        linkReal.GUID,
                        cachedSeidQuery.GetRepositorySeidId(linkReal.Owner)));
            }

            writer.SerializeLinkReals(linkReals);

            info.CreatedLinkReals = linkReals.Count;

            // Revision merges are only serialized and counted; none of them is added to
            // replicatedObjects.
            List<ReplicatedRevisionMerge> revisionMerges =
                clonerQuery.GetAllRevisionMerges(orgId, repId, cancelableProcess);

            writer.SerializeRevisionMerges(revisionMerges);

            info.CreatedRevisionMerges = revisionMerges.Count;
        }
    }
}
