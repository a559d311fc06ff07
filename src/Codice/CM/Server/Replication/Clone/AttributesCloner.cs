/*
 * Reads the attributes and attribute realizations of one repository through the cloner query,
 * records each fetched object in the replicated-objects set and writes both lists into the
 * package. FetchAttributes handles attributes first and realizations second, then copies both list
 * sizes into the info object. Each query call is handed the cancelable process passed to the
 * constructor, so how cancellation is checked is up to the query implementation.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class AttributesCloner
    {
        internal AttributesCloner(
            IClonerQuery clonerQuery,
            ReplicatedObjects replicatedObjects,
            ICancelableProcess cancelableProcess)
        {
            mClonerQuery = clonerQuery;
            mReplicatedObjects = replicatedObjects;
            mCancelableProcess = cancelableProcess;
        }

        internal void FetchAttributes(
            uint orgId,
            RepId repId,
            PackageWriter writer,
            ReplicatedDataInfo info)
        {
            // Attributes are serialized before their realizations, so the package holds them in
            // that order.
            List<AttributeInfo> attributes = GetAttributes(orgId, repId);
            writer.SerializeAttributes(attributes);

            List<ReplicatedAttributeRealization> attributeReals =
                GetAttributeRealizations(orgId, repId);

            writer.SerializeAttributeReals(attributeReals);

            // The counts come from the same lists that were serialized, so an empty query result
            // writes an empty list and reports zero.
            info.CreatedAttributeReals = attributeReals.Count;
            info.CreatedAttributes = attributes.Count;
        }

        List<AttributeInfo> GetAttributes(uint orgId, RepId repId)
        {
            List<AttributeInfo> attributes = mClonerQuery.GetAllAttributes(
                orgId, repId, mCancelableProcess);

            ReplicatedObjectBuilder.StoreReplicatedObjects<AttributeInfo>(attributes, mReplicatedObjects);
            return attributes;
        }

        List<ReplicatedAttributeRealization> GetAttributeRealizations(uint orgId, RepId repId)
        {
            List<ReplicatedAttributeRealization> attributeReals =
                mClonerQuery.GetAllAttributeRealizations(orgId, repId, mCancelableProcess);

            ReplicatedObjectBuilder.StoreReplicatedObjects<ReplicatedAttributeRealization>(attributeReals, mReplicatedObjects);
            return attributeReals;
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ICancelableProcess mCancelableProcess;
    }
}
