/*
 * Creates repositories and the objects stored inside them through the data-layer stores, attaching
 * ACL ids where the store asks for one. Creating a repository also stores an empty ACL for it,
 * which inherits from the parent repository's ACL or from the repository server's ACL. Links,
 * attributes, branches, markers, secured paths and secured items receive the ACL id that AclStore
 * returns for their repository. Triggers receive the repository server's ACL id. The remaining
 * creators forward their arguments and supply fixed -1, 0 or Guid.Empty values for store
 * parameters that callers here never provide.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using Codice.LogWrapper;

namespace SecurityManager
{
    internal class SecuredObjectCreator : ISecuredObjectCreator
    {
        /// <summary>
        /// The repository record is stored first because the new ACL's creator object needs
        /// repInfo.Id. The ACL is written under Constants.IMPLICIT_TRANSACTION, since this method
        /// receives no transaction id.
        /// </summary>
        public RepositoryInfo CreateRepository(
            uint orgId,
            string repositoryName,
            Guid repGuid,
            Module module,
            RepId parentRepId,
            RepositoryType type,
            SEID owner)
        {
            RepositoryInfo repInfo = RepositoryStoreFactory.Get().CreateRepository(
                orgId, repositoryName, repGuid, module, parentRepId, type, owner);

            // create a security descriptor for this repository
            Acl acl = new Acl();
            acl.CreatorObject = new SOTRepository(repInfo.Id);
            acl.Inheritance = new AclInheritanceEntry[1];
            acl.Inheritance[0] = new AclInheritanceEntry();

            // Example: a child repository with a valid parentRepId inherits from its parent's ACL.
            // A repository created with RepId.Invalid inherits from the repository server's ACL
            // instead.
            if (!parentRepId.Equals(Codice.CM.Common.RepId.Invalid))
            {
                Acl parentAcl = DataQueryFactory.GetAclQuery().GetRepositoryAcl(orgId, parentRepId);
                acl.Inheritance[0].AclId = parentAcl.AclId;
            }
            else // we are creating a new Parent Repository
            {
                Acl repositoryServerAcl = DataQueryFactory.GetAclQuery().GetRepositoryServerAcl(orgId);
                acl.Inheritance[0].AclId = repositoryServerAcl.AclId;
            }

            // With zero entries, the repository's permissions come only from the inheritance link
            // set above.
            acl.Entries = new AclEntry[0];

            DataStoreFactory.GetAclStore().CreateAcl(
                orgId, acl, Constants.IMPLICIT_TRANSACTION);

            return repInfo;
        }

        /// <summary>
        /// Triggers are tied to the repository server's ACL, not to any repository's ACL.
        /// </summary>
        public TriggerInfo CreateTrigger(uint orgId, TriggerInfo info)
        {
            long aclId = DataQueryFactory.GetAclQuery().GetRepositoryServerAcl(orgId).AclId;

            return DataStoreFactory.Get().SaveRepositoriesTrigger(orgId, info, aclId);
        }

        /// <summary>
        /// Passes every argument unchanged to the data store and returns the value the store
        /// returns.
        /// </summary>
        public long CreateChangeset(
            uint orgId,
            RepId repId,
            long csetId,
            string comment,
            long brId,
            DateTime timeStamp,
            long parentCset,
            bool bIsComplete,
            long rootRevId,
            Guid guid,
            SEID owner,
            Guid trId)
        {
            long result = DataStoreFactory.Get().CreateChangeset(
                orgId, repId, csetId, comment, brId, timeStamp, parentCset, bIsComplete,
                rootRevId, guid, owner, trId);

            return result;
        }

        public long CreateLinkRealization(
            uint orgId,
            RepId repId,
            long linkId,
            long src,
            long dst,
            ulong utcTimeTicks,
            SEID owner,
            Guid trId)
        {
            // Each call passes -1 and Guid.Empty in the store's slots ahead of and after the
            // timestamp.
            return DataStoreFactory.Get().CreateLinkRealization(
                orgId, repId, -1, linkId, src, dst, utcTimeTicks,
                Guid.Empty, owner, trId);
        }

        public LinkInfo CreateLink(
            uint orgId, RepId repId, string name, string comment, Guid guid, SEID owner, Guid trId)
        {
            // The link uses its repository's ACL id rather than an ACL of its own. The same
            // pattern appears in CreateAttribute, CreateBranch, CreateMarker, CreateSecuredPath
            // and CreateSecuredItem.
            Acl acl = AclStore.Get().GetAcl(orgId, new SOTRepository(repId));
            long aclId = acl.AclId;

            return DataStoreFactory.Get().CreateLink(
                orgId, repId, -1, name, comment, 0, guid, aclId, owner, trId);
        }

        public AttributeInfo CreateAttribute(
            uint orgId, RepId repId, string name, string comment, Guid guid, SEID owner, Guid trId)
        {
            Acl acl = AclStore.Get().GetAcl(orgId, new SOTRepository(repId));
            long aclId = acl.AclId;

            return DataStoreFactory.Get().CreateAttribute(
                orgId, repId, -1, name, comment, 0, guid, aclId, owner,
                -1, trId);
        }

        public void CreateAttributeRealization(
            uint orgId, RepId repId, long attrId, long srcObj, string value, SEID owner, Guid trId)
        {
            // No ACL is looked up here; the store gets fixed 0, Guid.Empty and -1 values.
            DataStoreFactory.Get().CreateAttributeRealization(
                orgId, repId, attrId, srcObj, value, 0, Guid.Empty, owner,
                -1, trId);
        }

        public BranchInfo CreateBranch(
            uint orgId,
            RepId repId,
            long csetId,
            string name,
            long parentId,
            Guid guid,
            string comment,
            ulong utcTimeTicks,
            SEID owner)
        {
            // The branch is stored with the repository's ACL id, so its permissions follow that
            // ACL.
            Acl acl = AclStore.Get().GetAcl(orgId, new SOTRepository(repId));
            long aclId = acl.AclId;

            BranchInfo branchInfo = DataStoreFactory.Get().CreateBranch(
                orgId, repId, csetId, name, parentId, comment, utcTimeTicks, guid, aclId, owner);

            return branchInfo;
        }

        public MarkerInfo CreateMarker(
            uint orgId,
            RepId repId,
            string name,
            long csetId,
            string comment,
            ulong utcTimeTicks,
            SEID owner)
        {
            Acl acl = AclStore.Get().GetAcl(orgId, new SOTRepository(repId));
            long aclId = acl.AclId;

            return DataStoreFactory.Get().CreateMarker(
                orgId, repId, name, csetId, comment, utcTimeTicks, aclId, owner);
        }

        public void CreateMoveRealization(
            uint orgId,
            RepId repId,
            long itemId,
            string srcPath,
            long srcDirRevId,
            string dstPath,
            long dstDirRevId,
            SEID owner,
            DateTime timestamp,
            Guid trId)
        {
            // The DateTime is handed to the store as its Ticks count.
            DataStoreFactory.Get().CreateMoveRealization(
                orgId, repId, itemId, srcPath, srcDirRevId, dstPath, dstDirRevId,
                timestamp.Ticks, Guid.Empty, owner, trId);
        }

        public long CreateReview(
            uint orgId,
            RepId repId,
            string title,
            long targetId,
            int status,
            SEID assignee,
            int targetType,
            DateTime timestamp,
            DateTime modified,
            MergeRequestStatus mergeRequestStatus,
            long mergeDestinationBranchId,
            SEID owner,
            Guid trId)
        {
            // The store receives -1 in two positions and Guid.Empty; every other value comes from
            // the caller.
            return DataStoreFactory.Get().CreateReview(
                orgId,
                repId,
                -1,
                title,
                targetId,
                status,
                assignee,
                targetType,
                timestamp,
                modified,
                -1,
                Guid.Empty,
                mergeRequestStatus,
                mergeDestinationBranchId,
                owner,
                trId);
        }

        public long CreateReviewComment(
            uint orgId,
            RepId repId,
            long reviewId,
            long revisionId,
            string locationSpec,
            string comment,
            SEID owner,
            Guid trId)
        {
            return DataStoreFactory.Get().CreateReviewComment(
                orgId,
                repId,
                reviewId,
                revisionId,
                locationSpec,
                comment,
                0,
                -1,
                Guid.Empty,
                owner,
                trId);
        }

        public long CreateCodeReviewComment(
            uint orgId,
            RepId repId,
            long reviewId,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type,
            long revisionId,
            string location,
            long csetId,
            DateTime timestamp,
            SEID owner,
            Guid trId)
        {
            // DateTime.Ticks is never negative, so the cast to ulong keeps its value.
            return DataStoreFactory.Get().CreateCodeReviewComment(
                orgId,
                repId,
                reviewId,
                comment,
                type,
                parentCommentId,
                revisionId,
                location,
                csetId,
                -1,
                (ulong)timestamp.Ticks,
                -1,
                Guid.Empty,
                owner,
                trId);
        }

        public long CreateSecuredPath(
            uint orgId,
            RepId repId,
            string path,
            string tag,
            SEID owner)
        {
            Acl acl = AclStore.Get().GetAcl(orgId, new SOTRepository(repId));
            long aclId = acl.AclId;

            return DataStoreFactory.GetSecuredPathStore().CreateSecuredPath(
                orgId, repId, path, tag, aclId, owner);
        }

        /// <summary>
        /// Null comments are replaced with an empty string on the caller's RevisionInfo objects
        /// before saving. Elapsed milliseconds are measured with Environment.TickCount around the
        /// block-store call.
        /// </summary>
        public void CreateRevisions(
            uint orgId,
            RepId repId,
            List<RevisionInfo> revs,
            Guid trId)
        {
            foreach (RevisionInfo revInfo in revs)
                if (revInfo.Comment == null)
                    revInfo.Comment = string.Empty;

            int iStart = System.Environment.TickCount;
            DataStoreFactory.GetBlockStore().SaveRevisions(
                orgId, repId, revs, null, -1, trId, null);

            mLog.DebugFormat("SaveRevisionInfos: [{0}] in {1}ms",
                revs.Count, System.Environment.TickCount - iStart);
        }

        public void CreateItems(
            uint orgId,
            RepId repId,
            List<ItemInfo> items,
            Guid trId)
        {
            // An empty list returns without touching the store or logging. CreateRevisions has no
            // such guard and saves even an empty list.
            if (items.Count == 0)
                return;

            int iStart = System.Environment.TickCount;
            DataStoreFactory.GetBlockStore().SaveItems(
                orgId, repId, items, -1, trId, null);

            mLog.DebugFormat("SaveItems: [{0}] in {1}ms",
                items.Count, System.Environment.TickCount - iStart);
        }

        /// <summary>
        /// This is an explicit interface implementation, so it can be called only through an
        /// ISecuredObjectCreator reference. It returns whatever id GetIdOrCreateSecuredItem
        /// returns; brId may be null.
        /// </summary>
        long ISecuredObjectCreator.CreateSecuredItem(
            uint orgId,
            RepId repId,
            long itemId,
            long? brId,
            string tag,
            SEID owner)
        {
            Acl acl = AclStore.Get().GetAcl(orgId, new SOTRepository(repId));
            long aclId = acl.AclId;

            return DataStoreFactory.GetSecuredItemStore().GetIdOrCreateSecuredItem(
                orgId, repId, itemId, brId, tag, aclId, owner);
        }

        static readonly ILog mLog =
            LogManager.GetLogger("SecuredObjectCreator");
    }
}
