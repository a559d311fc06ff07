/*
 * Represents an empty pushed object as one whose ObjectId is -2 and recognizes it by that id
 * alone, keeping it apart from the -1 that ReferenceBuilder allocates a new id for.
 */
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    internal static class PusherObjectOperator
    {
        internal static ReplicatedObjectInfoPusher GetNullReplicatedObjectInfoPusher()
        {
            return new ReplicatedObjectInfoPusher { ObjectId = NULL_OBJECT_ID };
        }

        internal static bool IsNull(ref ReplicatedObjectInfoPusher obj)
        {
            return obj.ObjectId == NULL_OBJECT_ID;
        }

        private const long NULL_OBJECT_ID = -2;
    }
}
