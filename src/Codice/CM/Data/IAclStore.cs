/*
 * Write side for ACLs per organization. It creates or updates an ACL under a transaction Guid,
 * points repository objects or triggers at an ACL id, and clears the ACL caches per organization,
 * per repository or for tests.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public interface IAclStore
    {
        void UpdateAcl(uint orgId, Acl acl, Guid trId);

        long CreateAcl(uint orgId, Acl acl, Guid trId);

        void UpdateRepObjectAcl(
            uint orgId,
            RepId repId,
            long objId,
            ObjectType objectType,
            long aclId);

        void UpdateTriggerAcl(uint orgId, long triggerId, long aclId);

        void CleanRepositoriesAclCache(uint orgId);

        void CleanAclCache(uint orgId, RepId repId);

        void CleanAclCachesForTesting();
    }
}
