/*
 * Fetches the move realizations of a repository through the cloner query, records them in the
 * replicated-objects set, writes them into the package and sets CreatedMoveReals to the list size.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class MoveRealizationsCloner
    {
        internal MoveRealizationsCloner(
            IClonerQuery clonerQuery, ReplicatedObjects replicatedObjects, ICancelableProcess cancelableProcess)
        {
            mClonerQuery = clonerQuery;
            mReplicatedObjects = replicatedObjects;
            mCancelableProcess = cancelableProcess;
        }

        internal void FetchMoveRealizations(uint orgId, RepId repId, PackageWriter writer, ReplicatedDataInfo info)
        {
            List<ReplicatedMoveRealization> moveReals =
                mClonerQuery.GetAllMoveRealizations(orgId, repId, mCancelableProcess);

            ReplicatedObjectBuilder.StoreReplicatedObjects<ReplicatedMoveRealization>(moveReals, mReplicatedObjects);

            writer.SerializeMoveReals(moveReals);
            // An empty query result still passes through SerializeMoveReals and reports zero.
            info.CreatedMoveReals = moveReals.Count;
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ICancelableProcess mCancelableProcess;
    }
}
