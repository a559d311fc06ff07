/*
 * Read side for ACLs, always scoped by an organization id. It covers lookups for repositories, the
 * server, objects, triggers and ACL ids, parent ACLs built from an inheritance chain, and
 * allocation of new ACL ids.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public interface IAclQuery
    {
        Acl GetRepositoryAcl(uint orgId, RepId repId);
        Acl GetRepositoryServerAcl(uint orgId);
        Acl GetRepObjectAcl(uint orgId, RepId repId, long objId);
        Acl GetRepAcl(uint orgId, RepId repId, long aclId);
        long GetNextRepositoryAclId(uint orgId, RepId repId);

        /// <summary>
        /// Takes a count of ids to allocate in one call but returns a single long.
        /// </summary>
        long GetNextRepositoryAclIds(
            uint orgId, RepId repId, int count);

        List<Acl> GetParentAcls(
            uint orgId,
            SOT aclCreatorObject,
            AclInheritanceEntry[] aclInheritance);

        Acl GetTriggerAcl(uint orgId, long triggerId);

        /// <summary>
        /// Resolves many object ids in one call and returns a dictionary keyed by long, instead of
        /// one GetRepObjectAcl call per object.
        /// </summary>
        Dictionary<long, long> GetRepObjectsAclIds(
            uint orgId, RepId repId, ICollection<long> objIds);

        void LoadRepositoryAcls(uint orgId, RepId repId);
    }
}
