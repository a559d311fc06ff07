/*
 * Keeps one PlugInstances object per organization id, creating it on the first request and
 * returning the same object afterwards. Lookup and insertion share one lock, so concurrent first
 * calls for an id receive the same instance.
 */
using System.Collections.Generic;

namespace Codice.CM.Server.Devops
{
    public class PlugInstancesPerOrganization
    {
        internal PlugInstances GetOrganizationPlugs(uint orgId)
        {
            lock (mLock)
            {
                if (mPlugInstancesPerOrg.TryGetValue(
                        orgId, out PlugInstances orgPlugs))
                {
                    return orgPlugs;
                }

                orgPlugs = new PlugInstances();

                mPlugInstancesPerOrg.Add(orgId, orgPlugs);

                return orgPlugs;
            }
        }

        readonly object mLock = new object();

        readonly Dictionary<uint, PlugInstances> mPlugInstancesPerOrg =
            new Dictionary<uint, PlugInstances>();
    }
}
