using System;

using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    internal static class ReplicatedObjectBuilder
    {
        /// <summary>
        /// Link realizations carry no ACL, so aclId is 0.
        /// </summary>
        internal static ReplicatedObjectInfoPusher BuildReplicatedObjectInfoWithoutAcl(
            long objectId, Guid objectGuid, int ownerId)
        {
            return BuildReplicatedObjectInfoWithAcl(objectId, objectGuid, ownerId, 0);
        }

        internal static ReplicatedObjectInfoPusher BuildReplicatedObjectInfoWithAcl(
            long objectId, Guid objectGuid, int ownerId, long aclId)
        {
            // Objects built here are never marked as references.
            return new ReplicatedObjectInfoPusher()
            {
                ObjectId = objectId,
                GUID = objectGuid,
                seidId = ownerId,
                aclId = aclId,
                bIsReference = false
            };
        }
    }
}
