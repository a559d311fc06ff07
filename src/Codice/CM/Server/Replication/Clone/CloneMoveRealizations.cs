/*
 * Clones a repository's move realizations: each one returned by the cloner query is recorded in
 * ReplicatedObjects without an ACL, under its owner's repository seid id, and then the list is
 * written with SerializeMoveReals and its count is stored in CreatedMoveReals.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal static class CloneMoveRealizations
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
            List<ReplicatedMoveRealization> moveReals =
                clonerQuery.GetAllMoveRealizations(orgId, repId, cancelableProcess);

            // When the query returns an empty list, no object is recorded, the empty list is still
            // serialized, and CreatedMoveReals becomes 0.
            foreach (ReplicatedMoveRealization moveReal in moveReals)
            {
                replicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(
                        moveReal.Id,
                        moveReal.GUID,
                        cachedSeidQuery.GetRepositorySeidId(moveReal.Owner)));
            }

            writer.SerializeMoveReals(moveReals);

            info.CreatedMoveReals = moveReals.Count;
        }
    }
}
