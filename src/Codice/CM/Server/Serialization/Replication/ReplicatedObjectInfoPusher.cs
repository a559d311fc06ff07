/*
 * Serializable struct describing one replicated object by id, GUID, ACL and seid ids, plus
 * reference and existence flags.
 */
using System;
using System.Net.Sockets;

using Codice.Utils;

namespace Codice.CM.Server.Serialization.Replication
{
    [Serializable]
    public struct ReplicatedObjectInfoPusher
    {
        public Int64 ObjectId;
        public Guid GUID;
        public Int64 aclId;
        public Int64 seidId;

        public bool bIsReference;
        public bool bExists;
        /// <summary>
        /// bExistsReference is marked NonSerialized, so it is skipped by serialization and reads
        /// back as false after deserialization.
        /// </summary>
        [NonSerialized]
        public bool bExistsReference;
    }
}
