/*
 * Adds an optional per-object security cache, null until assigned, that maps object ids to ACL id,
 * owner id and SEID.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public class ServerBranchExplorerData : Codice.CM.Common.BranchExplorerData
    {
        public SecurityCheckData SecurityCheckDatas = null;

        public class SecurityCheckData
        {
            public List<ObjectSecurityCheckData> GetObjectSecurityCheckDatas()
            {
                // Returns a new list, so changing it does not alter the cache.
                return new List<ObjectSecurityCheckData>(mCache.Values);
            }

            /// <summary>
            /// Returns null for an id that was never added.
            /// </summary>
            public ObjectSecurityCheckData GetObjectSecurityCheckData(long objId)
            {
                ObjectSecurityCheckData data;
                if (mCache.TryGetValue(objId, out data))
                {
                    return data;
                }

                return null;
            }

            /// <summary>
            /// Dictionary.Add throws ArgumentException when objId is already present.
            /// </summary>
            public void AddObjectSecurityCheckData(long objId, ObjectSecurityCheckData objSecurityCheckData)
            {
                mCache.Add(objId, objSecurityCheckData);
            }

            private Dictionary<long, ObjectSecurityCheckData> mCache = new Dictionary<long, ObjectSecurityCheckData>();
        }

        public class ObjectSecurityCheckData
        {
            public long AclId;
            public long OwnerId;
            public SEID Seid;
        }
    }
}
