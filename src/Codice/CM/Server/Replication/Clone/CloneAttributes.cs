/*
 * Clones a repository's attributes and attribute realizations into a replication package. Fetch
 * reads every attribute for the organization and repository through the cloner query, records each
 * one in the shared ReplicatedObjects set, writes the list to the package, then does the same for
 * attribute realizations, and finally stores both counts in the ReplicatedDataInfo. Each owner is
 * turned into a repository seid id through the cached seid query as its object is recorded.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal static class CloneAttributes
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
            List<AttributeInfo> attributes = GetAttributes(
                orgId, repId, clonerQuery, cachedSeidQuery,
                replicatedObjects, cancelableProcess);

            // Attributes are written before realizations are even queried, so the attribute block
            // goes to the writer first.
            writer.SerializeAttributes(attributes);

            List<ReplicatedAttributeRealization> attributeReals =
                GetAttributeRealizations(
                    orgId, repId, clonerQuery, cachedSeidQuery, replicatedObjects,
                    cancelableProcess);

            writer.SerializeAttributeReals(attributeReals);

            // Both counts are stored only after both lists are written; an exception from either
            // query or write propagates and leaves info unchanged.
            info.CreatedAttributeReals = attributeReals.Count;
            info.CreatedAttributes = attributes.Count;
        }

        /// <summary>
        /// Loads all attributes, registers each one in replicatedObjects together with its ACL id,
        /// and returns the same list that was queried.
        /// </summary>
        static List<AttributeInfo> GetAttributes(
            uint orgId,
            RepId repId,
            IClonerQuery clonerQuery,
            CachedSeidQuery cachedSeidQuery,
            ReplicatedObjects replicatedObjects,
            ICancelableProcess cancelableProcess)
        {
            List<AttributeInfo> result = clonerQuery.GetAllAttributes(orgId, repId, cancelableProcess);

            foreach (AttributeInfo info in result)
            {
                replicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithAcl(
                        info.Id,
                        info.GUID,
                        cachedSeidQuery.GetRepositorySeidId(info.Owner),
                        info.FIdAcl));
            }

            return result;
        }

        /// <summary>
        /// Same pattern as GetAttributes, except that realizations are registered without an ACL
        /// id.
        /// </summary>
        static List<ReplicatedAttributeRealization> GetAttributeRealizations(
            uint orgId,
            RepId repId,
            IClonerQuery clonerQuery,
            CachedSeidQuery cachedSeidQuery,
            ReplicatedObjects replicatedObjects,
            ICancelableProcess cancelableProcess)
        {
            List<ReplicatedAttributeRealization> result =
                clonerQuery.GetAllAttributeRealizations(
                    orgId, repId, cancelableProcess);

            foreach (ReplicatedAttributeRealization info in result)
            {
                replicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(
                        info.Id,
                        info.GUID,
                        cachedSeidQuery.GetRepositorySeidId(info.Owner)));
            }

            return result;
        }
    }
}
