/*
 * Builds the ReplicatedObjectInfoPusher records that give the replicator an object's id, GUID,
 * owner and ACL, always with bIsReference false. Every overload funnels into
 * BuildReplicatedObjectInfoWithAcl.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.Replication.Clone;

using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    internal static class ReplicatedObjectBuilder
    {
        /// <summary>
        /// Uses 0 as aclId, for objects such as link realizations that carry no ACL.
        /// </summary>
        internal static ReplicatedObjectInfoPusher BuildReplicatedObjectInfoWithoutAcl(
            long objectId, Guid objectGuid, long ownerId)
        {
            return BuildReplicatedObjectInfoWithAcl(objectId, objectGuid, ownerId, 0);
        }

        internal static ReplicatedObjectInfoPusher BuildReplicatedObjectInfoWithAcl(
            long objectId, Guid objectGuid, long ownerId, long aclId)
        {
            return new ReplicatedObjectInfoPusher()
            {
                ObjectId = objectId,
                GUID = objectGuid,
                seidId = ownerId,
                aclId = aclId,
                bIsReference = false
            };
        }

        /// <summary>
        /// Owner and ACL are the ids the object already holds in the source repository.
        /// </summary>
        internal static ReplicatedObjectInfoPusher BuildReplicatedObjectInfo(RepObjectInfo obj)
        {
            return BuildReplicatedObjectInfoWithAcl(obj.Id, obj.GUID, obj.FIdOwner, obj.FIdAcl);
        }

        /// <summary>
        /// Adds one record per object, in list order; an empty list adds nothing.
        /// </summary>
        internal static void StoreReplicatedObjects<T>(
            List<T> objects, ReplicatedObjects replicatedObjects) where T : RepObjectInfo
        {
            foreach (T obj in objects)
                replicatedObjects.Add(BuildReplicatedObjectInfo(obj));
        }
    }
}
