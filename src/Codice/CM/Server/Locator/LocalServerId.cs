/*
 * Gives each organization id a random GUID, created on first request and kept in memory. The lock
 * guards the dictionary. After ClearOrganization removes an entry, the next request for that id
 * makes a fresh GUID.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Locator
{
    internal class LocalServerId : ServerId.IProvider
    {
        public Guid GetServerId(uint orgId)
        {
            Guid serverGuid;
            lock (mSyncLock)
            {
                if (!mOrganizationsIds.TryGetValue(orgId, out serverGuid))
                {
                    serverGuid = Guid.NewGuid();
                    mOrganizationsIds[orgId] = serverGuid;
                }
            }

            return serverGuid;
        }

        void ServerId.IProvider.ClearOrganization(uint orgId)
        {
            lock (mSyncLock)
            {
                mOrganizationsIds.Remove(orgId);
            }
        }

        readonly object mSyncLock = new object();
        readonly Dictionary<uint, Guid> mOrganizationsIds = new Dictionary<uint, Guid>();
    }
}
