/*
 * Clones a repository's items: every item from the cloner query is recorded in ReplicatedObjects,
 * without an ACL, under its owner's repository seid id, and then the list is serialized and its
 * count is stored in CreatedItems.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal static class CloneItems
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
            List<ItemInfo> items = clonerQuery.GetAllItems(orgId, repId, cancelableProcess);

            foreach (ItemInfo item in items)
            {
                replicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(
                        item.Id,
                        item.GUID,
                        cachedSeidQuery.GetRepositorySeidId(item.Owner)));
            }

            // Unlike branches and labels, no field of an item is translated before it is written.
            writer.SerializeItems(items);

            info.CreatedItems = items.Count;
        }
    }
}
