/*
 * Fetches the items of a repository through the cloner query, stores each one as a replicated
 * object, serializes the list into the package and records its size in CreatedItems.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class ItemsCloner
    {
        internal ItemsCloner(
            IClonerQuery clonerQuery,
            ReplicatedObjects replicatedObjects,
            ICancelableProcess cancelableProcess)
        {
            mClonerQuery = clonerQuery;
            mReplicatedObjects = replicatedObjects;
            mCancelableProcess = cancelableProcess;
        }

        internal void FetchItems(
            uint orgId,
            RepId repId,
            PackageWriter writer,
            ReplicatedDataInfo info)
        {
            List<ItemInfo> items = mClonerQuery.GetAllItems(orgId, repId, mCancelableProcess);
            // Items are recorded before the write, so if SerializeItems throws, they are already
            // in the replicated-objects set.
            ReplicatedObjectBuilder.StoreReplicatedObjects<ItemInfo>(items, mReplicatedObjects);

            writer.SerializeItems(items);

            info.CreatedItems = items.Count;
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ICancelableProcess mCancelableProcess;
    }
}
