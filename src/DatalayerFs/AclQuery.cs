/*
 * Reads ACLs and ACL ids for repositories, repository objects, triggers and the repository server
 * of an organization, mostly through AclIdCache and AclCache. A lookup takes two steps: the id
 * cache maps an object to its ACL id, then the ACL cache maps that id to the Acl, per repository
 * for repositories and their objects and at organization level for triggers and the server. Parent
 * ACLs for inheritance are resolved by kind of object, with a repository falling back to its
 * parent repository or to the server ACL. New ACL ids come from the shared sequences, and an ACL
 * id of -1 means no ACL and yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.FindConditions;

namespace DatalayerFs
{
    internal class AclQuery : IAclQuery
    {
        /// <summary>
        /// Reads a repository ACL id straight from the repository ACL file by taking the first row
        /// whose creator id is -1, the creator id AclStore writes for repository and server ACLs;
        /// GetRepositoryAcl uses it as a fallback when the id cache fails.
        /// </summary>
        internal static int LoadRepositoryAclId(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            try
            {
                AclRow aclInfo = AclReader.ReadFirst(
                    new FindByAclCreatorId(-1),
                    storageFiles.GetRepositoryAclFile(orgId, repId));

                return aclInfo.Id;
            }
            catch (IOException)
            {
                // An IOException is rethrown when the ACL file exists; only a missing file, taken
                // as a repository absent from disk, becomes -1, which callers treat as no ACL.
                if (File.Exists(storageFiles.Paths.GetRepositoryAclFile(orgId, repId)))
                    throw;

                mLog.WarnFormat("The AclId for repository {0} cannot be loaded because the repository doesn't exist on disk", repId);
                return -1;
            }
        }

        internal AclQuery(
            ISequences sequences,
            StorageFiles storageFiles,
            AclCache aclCache,
            AclIdCache aclIdCache,
            RepositoryTypeCache repositoryTypeCache)
        {
            mStorageFiles = storageFiles;
            mSequences = sequences;
            mAclCache = aclCache;
            mAclIdCache = aclIdCache;
            mRepositoryTypeCache = repositoryTypeCache;
        }

        Acl IAclQuery.GetRepositoryAcl(uint orgId, RepId repId)
        {
            return GetRepositoryAcl(orgId, repId);
        }

        Acl IAclQuery.GetRepositoryServerAcl(uint orgId)
        {
            return GetRepositoryServerAcl(orgId);
        }

        Acl IAclQuery.GetRepObjectAcl(uint orgId, RepId repId, long objId)
        {
            // The object id is narrowed to int for the caches, and the ACL is looked up within the
            // object's repository rather than at organization level.
            int repObjAclId = mAclIdCache.GetRepositoryObjectAclId(orgId, repId, (int)objId);
            return mAclCache.GetRepositoryAcl(orgId, repId, repObjAclId);
        }

        Acl IAclQuery.GetRepAcl(uint orgId, RepId repId, long aclId)
        {
            return mAclCache.GetRepositoryAcl(orgId, repId, (int)aclId);
        }

        long IAclQuery.GetNextRepositoryAclId(uint orgId, RepId repId)
        {
            return mSequences.GetNextRepositoryAclId(orgId, repId);
        }

        long IAclQuery.GetNextRepositoryAclIds(uint orgId, RepId repId, int count)
        {
            return mSequences.GetNextRepositoryAclIds(orgId, repId, count);
        }

        List<Acl> IAclQuery.GetParentAcls(uint orgId, SOT aclCreatorObject, AclInheritanceEntry[] aclInheritance)
        {
            // The checks run in this order: the server has no parent, a repository is handled even
            // with empty inheritance, and only after that does an empty inheritance list end the
            // lookup for the other kinds.
            if (aclCreatorObject is SOTRepositoryServer)
                return null;

            if (aclCreatorObject is SOTRepository repository)
            {
                RepId repId = repository.RepId;
                return GetRepositoryParentAcls(orgId, repId, aclInheritance);
            }

            if (aclInheritance == null || aclInheritance.Length == 0) {
                return null;
            }

            // Repository objects and triggers take their parents straight from the ACL ids of the
            // inheritance entries; any other kind of object gets null.
            SOTRepObject repObject = aclCreatorObject as SOTRepObject;
            if (repObject != null)
                return GetRepObjectParentAcls(orgId, repObject.RepId, aclInheritance, mAclCache);

            if (aclCreatorObject is SOTTrigger)
                return GetTriggerParentAcls(orgId, aclInheritance, mAclCache);

            return null;
        }

        Acl IAclQuery.GetTriggerAcl(uint orgId, long triggerId)
        {
            int triggerAclId = mAclIdCache.GetTriggerAclId(orgId, (int)triggerId);
            return mAclCache.GetRepositoriesAcl(orgId, triggerAclId);
        }

        void IAclQuery.LoadRepositoryAcls(uint orgId, RepId repId)
        {
            // load AclIds in cache
            mAclIdCache.GetRepositoryObjectAclId(orgId, repId, -1);
            // load Acls in cache
            mAclCache.GetRepositoryAcl(orgId, repId, -1);
        }

        private List<Acl> GetRepositoryParentAcls(
            uint orgId,
            RepId repId,
            AclInheritanceEntry[] aclInheritance)
        {
            // With no inheritance entries, a repository still inherits only when
            // Organizations.IsUnity accepts the organization and the repository type is VCS.
            // Example: empty inheritance in an organization that is not Unity returns null before
            // the parent repository is read.
            if (aclInheritance == null || aclInheritance.Length == 0)
            {
                if (!Organizations.IsUnity(orgId))
                    return null;

                if (mRepositoryTypeCache.Get(orgId).Get(repId) != RepositoryType.VCS)
                    return null;
            }

            // The single parent is the ACL of the parent repository, or the server ACL when there
            // is no parent; the element can be null when the parent repository has no ACL, because
            // GetRepositoryAcl returns null for id -1.
            RepId parentRepId = RepositoryQuery.GetParentRepositoryId(orgId, repId, mStorageFiles);
            if (parentRepId.Equals(RepId.Invalid))
                return new List<Acl> { GetRepositoryServerAcl(orgId) };

            return new List<Acl> { GetRepositoryAcl(orgId, parentRepId) };
        }

        private static List<Acl> GetRepObjectParentAcls(
            uint orgId,
            RepId repId,
            AclInheritanceEntry[] aclInheritance,
            AclCache aclCache)
        {
            if (aclInheritance == null || aclInheritance.Length == 0)
                return null;

            // ACL ids not found in the cache are skipped, so the list can be shorter than the
            // inheritance array, or empty.
            var result = new List<Acl>(aclInheritance.Length);
            foreach (AclInheritanceEntry aclInheritanceEntry in aclInheritance)
            {
                Acl acl = aclCache.GetRepositoryAcl(orgId, repId, (int)aclInheritanceEntry.AclId);
                if (acl != null)
                    result.Add(acl);
            }
            return result;
        }

        private static List<Acl> GetTriggerParentAcls(
            uint orgId,
            AclInheritanceEntry[] aclInheritance,
            AclCache aclCache)
        {
            if (aclInheritance == null || aclInheritance.Length == 0)
                return null;

            var result = new List<Acl>(aclInheritance.Length);
            foreach (AclInheritanceEntry aclInheritanceEntry in aclInheritance)
            {
                // Trigger parents are looked up among organization-level ACLs, not within a
                // repository.
                Acl acl = aclCache.GetRepositoriesAcl(orgId, (int)aclInheritanceEntry.AclId);
                if (acl != null)
                    result.Add(acl);
            }
            return result;
        }

        Dictionary<long, long> IAclQuery.GetRepObjectsAclIds(uint orgId, RepId repId, ICollection<long> objIds)
        {
            // The indexer overwrites, so duplicate object ids end up as one key; each id is
            // narrowed to int before the cache lookup.
            Dictionary<long, long> result = new Dictionary<long, long>(objIds.Count);
            foreach(long objId in objIds)
                result[objId] = mAclIdCache.GetRepositoryObjectAclId(orgId, repId, (int)objId);
            return result;
        }

        /// <summary>
        /// Any exception from the id cache is logged with its stack trace, and the id is then read
        /// from disk by LoadRepositoryAclId, which can itself return -1 or rethrow an IOException.
        /// </summary>
        private Acl GetRepositoryAcl(uint orgId, RepId repId)
        {
            int repAclId;
            try {
                repAclId = mAclIdCache.GetRepositoryAclId(orgId, repId);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("The aclIds cannot be read for repository {0} because of the error {1}{2}{3}",
                    repId, e.Message, Environment.NewLine, e.StackTrace);
                repAclId = LoadRepositoryAclId(orgId, repId, mStorageFiles);
            }

            // A repository that doesn't have ACLs returns -1 as the aclId, and returns null as the acl
            if (repAclId == -1)
                return null;

            return mAclCache.GetRepositoryAcl(orgId, repId, repAclId);
        }

        private Acl GetRepositoryServerAcl(uint orgId)
        {
            // The server ACL lives in the same organization-level ACL cache as trigger ACLs.
            int repositoriesAclId = mAclIdCache.GetRepositoryServerAclId(orgId);
            return mAclCache.GetRepositoriesAcl(orgId, repositoriesAclId);
        }

        readonly ISequences mSequences;
        readonly AclIdCache mAclIdCache;
        readonly AclCache mAclCache;
        readonly RepositoryTypeCache mRepositoryTypeCache;
        readonly StorageFiles mStorageFiles;

        /// <summary>
        /// One logger shared by all instances and by the static LoadRepositoryAclId.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
