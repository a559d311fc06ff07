/*
 * Answers IDataQuery requests for a file-based data layer by forwarding each call to static query
 * helpers that read the repository storage files. The constructor stores the storage files, the id
 * sequences, the explicit transaction registry and several caches, and each method passes on the
 * subset its helper takes. The class builds one shared collaborator itself, a branch name
 * provider, which fills in full names wherever branch lists are returned. Long ids from callers
 * are narrowed to int before most lookups. Some requests chain steps: GUID and id conversions fall
 * back to a GUID table, and tree reads first find a changeset's root revision and then the
 * revision at a path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.DataQueries;
using DatalayerFs.DataQueries.Replication;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Tree;
using DatalayerFs.Transactions;

namespace DatalayerFs
{
    /// <summary>
    /// Holds no per-call state of its own; all fields are set once in the constructor, and query
    /// objects that need instances are created inside the methods that use them.
    /// </summary>
    internal class DataQuery : Codice.CM.Data.IDataQuery
    {
        internal DataQuery(
            ISequences sequences,
            StorageFiles storageFiles,
            SeidActivator seidActivator,
            SeidCache seidCache,
            ItemNameCache itemNameCache,
            AclIdCache aclIdCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            BlobIndexCache blobIndexCache,
            TreeCache treeCache,
            ExplicitTransactions transactions)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;

            // Built here from the storage files alone rather than injected, and shared by every
            // method in this instance that resolves or needs full branch names.
            mBranchNameProvider = new BranchNameProvider(storageFiles);

            mSeidActivator = seidActivator;
            mSeidCache = seidCache;
            mItemNameCache = itemNameCache;
            mChildItemIndexCache = childItemIndexCache;
            mRevisionIndexCache = revisionIndexCache;
            mBlobIndexCache = blobIndexCache;
            mTreeCache = treeCache;
            mAclIdCache = aclIdCache;
            mTransactions = transactions;
        }

        /// <summary>
        /// The long branch id is narrowed to int, the width the branch helpers take; ids are
        /// expected to be within int range.
        /// </summary>
        bool IDataQuery.IsBranchEmpty(uint orgId, RepId repId, long brId)
        {
            return BranchQuery.IsBranchEmpty(orgId, repId, (int)brId, mStorageFiles);
        }

        /// <summary>
        /// Both single-branch lookups forward the transaction registry and trId, while the GUID
        /// list overload below forwards neither.
        /// </summary>
        BranchInfo IDataQuery.GetBranchInfo(uint orgId, RepId repId, long brId, Guid trId)
        {
            return BranchQuery.GetBranchInfoFromId(orgId, repId, (int)brId, mStorageFiles, mSeidCache, mBlobIndexCache, mTransactions, trId);
        }

        BranchInfo IDataQuery.GetBranchInfoFromGuid(uint orgId, RepId repId, Guid brGuid, Guid trId)
        {
            return BranchQuery.GetBranchInfoFromGuid(orgId, repId, brGuid, mStorageFiles, mSeidCache, mBlobIndexCache, mTransactions, trId);
        }

        List<BranchInfo> IDataQuery.GetBranchInfos(uint orgId, RepId repId, List<long> brIds, Guid trId)
        {
            // A null or empty id list returns a new empty list without reading storage, so callers
            // always get a list they can add to.
            if (brIds == null || brIds.Count == 0)
            {
                return new List<BranchInfo>(0);
            }

            var branches = BranchQuery.GetBranchesFromIds(orgId, repId, brIds, mStorageFiles, mSeidCache, mBlobIndexCache, mTransactions, trId);
            // Names are filled in after the rows are loaded; ResolveBranchNames returns nothing,
            // so it works on the same BranchInfo objects that are returned here.
            BranchNameResolver.ResolveBranchNames(orgId, repId, branches, mBranchNameProvider);
            return branches;
        }

        List<BranchInfo> IDataQuery.GetBranchInfos(uint orgId, RepId repId, List<Guid> brGuids)
        {
            if (brGuids == null || brGuids.Count == 0)
            {
                return new List<BranchInfo>(0);
            }

            // Unlike the id overload, this lookup is given no transaction registry or trId.
            var branches = BranchQuery.GetBranchesFromGuids(orgId, repId, brGuids, mStorageFiles, mSeidCache, mBlobIndexCache);
            BranchNameResolver.ResolveBranchNames(orgId, repId, branches, mBranchNameProvider);
            return branches;
        }

        BranchInfo IDataQuery.GetBranchByNameAndParent(uint orgId, RepId repId, string branchName, long parentId)
        {
            return BranchQuery.GetBranchByNameAndParent(orgId, repId, branchName, (int)parentId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        ChildItem[] IDataQuery.GetRevisionChildren(uint orgId, RepId repId, long revisionId)
        {
            // Passes the name, child-index, revision-index and tree caches so the children of the
            // revision can be read through them.
            return RevisionChildrenReader.GetRevisionChildren(orgId, repId, (int)revisionId, mStorageFiles, mItemNameCache, mChildItemIndexCache, mRevisionIndexCache, mTreeCache);
        }

        /// <summary>
        /// Probes object kinds one at a time and returns the first that recognises the id, so the
        /// order of the checks decides the answer if more than one would match. An id that no probe
        /// finds runs all ten checks (branch, changeset, label, link, attribute, link realization,
        /// attribute realization, secured path, item, revision) and ends as Unknown. Only the
        /// attribute probe uses trId.
        /// </summary>
        ObjectType IDataQuery.GetObjectType(uint orgId, RepId repId, long id, Guid trId)
        {
            int intId = (int)id;

            // Branch, changeset and revision probes test for a non-empty GUID; the other probes
            // test for a non-null result object.
            if (BranchQuery.GetBranchGuidFromId(orgId, repId, intId, mStorageFiles) != Guid.Empty)
                return ObjectType.Branch;

            if (ChangesetQuery.GetChangesetGuidFromId(orgId, repId, intId, mStorageFiles) != Guid.Empty)
                return ObjectType.ChangeSet;

            if (LabelQuery.FindLabelById(orgId, repId, intId, mStorageFiles, mSeidCache, mBlobIndexCache) != null)
                return ObjectType.Marker;

            if (LinkQuery.FindLinkInfoById(orgId, repId, intId, mStorageFiles, mSeidCache, mBlobIndexCache) != null)
                return ObjectType.Link;

            if (AttributeQuery.FindAttributeInfoById(orgId, repId, intId, mStorageFiles, mSeidCache, mBlobIndexCache, mTransactions, trId) != null)
                return ObjectType.Attribute;

            if (LinkQuery.FindLinkRealizationById(orgId, repId, intId, mStorageFiles, mSeidCache) != null)
                return ObjectType.LinkRealization;

            if (AttributeRealizationQuery.GetAttributeRealization(orgId, repId, intId, mStorageFiles, mSeidCache) != null)
                return ObjectType.AttributeRealization;

            // A SecuredPathQuery is created per call because, unlike the other helpers, it is an
            // instance that carries the storage files and SEID cache.
            ISecuredPathQuery securedPathQuery = new SecuredPathQuery(mStorageFiles, mSeidCache);
            if (securedPathQuery.GetSecuredPath(orgId, repId, intId) != null)
                return ObjectType.SecuredPath;

            if (ItemQuery.GetItemInfo(orgId, repId, intId, mStorageFiles, mSeidCache) != null)
                return ObjectType.Item;

            if (RevisionQuery.GetRevisionGuidFromId(orgId, repId, intId, mStorageFiles, mRevisionIndexCache) != Guid.Empty)
                return ObjectType.Revision;

            return ObjectType.Unknown;
        }

        /// <summary>
        /// Each long id is narrowed to int before the revision query; revIds must not be null, as
        /// the foreach would throw.
        /// </summary>
        List<RevisionInfo> IDataQuery.GetRevisionInfos(uint orgId, RepId repId, List<long> revIds)
        {
            List<int> intIds = new List<int>();
            foreach (long id in revIds)
            {
                intIds.Add((int)id);
            }

            return RevisionQuery.GetRevisionInfos(orgId, repId, intIds, mStorageFiles, mSeidCache, mRevisionIndexCache);
        }

        RevisionInfo IDataQuery.GetRevisionInfoForItemAndChangeset(uint orgId, RepId repId, long itemId, long csetId)
        {
            return RevisionQuery.GetRevisionInfoForItemAndChangeset(
                orgId, repId, (int)itemId, (int)csetId, mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// Returns a single realization for the source, destination and link name;
        /// FindLinkRealizations below returns all of them as a list.
        /// </summary>
        LinkRealizationInfo IDataQuery.FindLinkRealization(uint orgId, RepId repId, long srcId, long dstId, string linkName)
        {
            return LinkQuery.FindLinkRealization(orgId, repId, (int)srcId, (int)dstId, linkName, mStorageFiles, mSeidCache);
        }

        LinkRealizationInfo IDataQuery.FindLinkRealizationInfoByObjectId(uint orgId, RepId repId, long objId)
        {
            // Same lookup GetObjectType uses to recognise a link realization by id.
            return LinkQuery.FindLinkRealizationById(orgId, repId, (int)objId, mStorageFiles, mSeidCache);
        }

        List<LinkRealizationInfo> IDataQuery.FindLinkRealizations(uint orgId, RepId repId, long srcId, long dstId, string linkName)
        {
            return LinkQuery.FindLinkRealizationsFromXToY(orgId, repId, (int)srcId, (int)dstId, linkName, mStorageFiles, mSeidCache);
        }

        List<LinkRealizationInfo> IDataQuery.FindLinkRealizationsToObj(uint orgId, RepId repId, long dstId, string linkName)
        {
            return LinkQuery.FindLinkRealizationsToObj(orgId, repId, (int)dstId, linkName, mStorageFiles, mSeidCache);
        }

        LinkInfo IDataQuery.FindLinkByName(uint orgId, RepId repId, string linkName)
        {
            return LinkQuery.FindLinkInfoByName(orgId, repId, linkName, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        LinkInfo IDataQuery.FindLinkById(uint orgId, RepId repId, long linkId)
        {
            return LinkQuery.FindLinkInfoById(orgId, repId, (int)linkId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        ChangesetInfo IDataQuery.FindChangesetByNumber(uint orgId, RepId repId, long csNumber, Guid trId)
        {
            // The changeset number is narrowed to int and trId is forwarded with the transaction
            // registry.
            return ChangesetQuery.FindChangesetByNumber(orgId, repId, (int)csNumber, mStorageFiles, mSeidCache, mBlobIndexCache, mTransactions, trId);
        }

        List<ChangesetInfo> IDataQuery.FindChangesetsByNumber(uint orgId, RepId repId, ICollection<long> csNumbers)
        {
            // The number collection is passed on as longs, with no narrowing here.
            return ChangesetQuery.FindChangesetsByNumber(orgId, repId, csNumbers, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        ChangesetInfo IDataQuery.FindChangesetByObjectId(uint orgId, RepId repId, long objId)
        {
            // objId stays a long here, unlike most single-object lookups in this class.
            return ChangesetQuery.FindChangesetByObjectId(orgId, repId, objId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        MarkerInfo IDataQuery.FindMarkerByName(uint orgId, RepId repId, string markerName)
        {
            // Marker requests are served by the label helpers, by name here and by id below.
            return LabelQuery.FindLabelByName(orgId, repId, markerName, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        MarkerInfo IDataQuery.FindMarkerById(uint orgId, RepId repId, long markerId)
        {
            return LabelQuery.FindLabelById(orgId, repId, (int)markerId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        AttributeInfo IDataQuery.GetAttributeInfo(uint orgId, RepId repId, string attributeName)
        {
            // The by-name overload takes no trId; the by-id overload below forwards the
            // transaction registry and trId.
            return AttributeQuery.FindAttributeInfoByName(orgId, repId, attributeName, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        AttributeInfo IDataQuery.GetAttributeInfo(uint orgId, RepId repId, long attributeId, Guid trId)
        {
            return AttributeQuery.FindAttributeInfoById(orgId, repId, (int)attributeId, mStorageFiles, mSeidCache, mBlobIndexCache, mTransactions, trId);
        }

        int IDataQuery.GetAttributeIdFromGuid(uint orgId, RepId repId, Guid attributeGuid)
        {
            return AttributeQuery.FindAttributeIdByGuid(orgId, repId, attributeGuid, mStorageFiles);
        }

        AttributeRealizationInfo IDataQuery.GetAttributeRealizationInfo(uint orgId, RepId repId, long attributeRealizationId)
        {
            return AttributeRealizationQuery.GetAttributeRealization(orgId, repId, (int)attributeRealizationId, mStorageFiles, mSeidCache);
        }

        AttributeRealizationInfo IDataQuery.FindAttributeRealizationForObject(uint orgId, RepId repId, long attributeId, long objectId)
        {
            return AttributeRealizationQuery.FindAttributeRealizationForObject(orgId, repId, (int)attributeId, (int)objectId, mStorageFiles, mSeidCache);
        }

        string IDataQuery.FindAttributeRealizationValueForObject(uint orgId, RepId repId, long attributeId, long objectId)
        {
            // Only the stored value is needed, so no SEID or blob cache is passed.
            return AttributeRealizationQuery.FindAttributeRealizationValueForObject(orgId, repId, (int)attributeId, (int)objectId, mStorageFiles);
        }

        List<AttributeRealizationInfo> IDataQuery.FindAttributeRealizationForObjects(uint orgId, RepId repId, List<long> objectIds)
        {
            return AttributeRealizationQuery.FindAttributeRealizationForObjects(orgId, repId, objectIds, mStorageFiles, mSeidCache);
        }

        List<AttributeRealizationInfo> IDataQuery.FindAttributeRealizationForObjects(uint orgId, RepId repId, string attribute, List<long> objIds)
        {
            return AttributeRealizationQuery.FindAttributeRealizationForObjects(orgId, repId, attribute, objIds, mStorageFiles, mSeidCache);
        }

        List<string> IDataQuery.GetValuesForAttribute(uint orgId, RepId repId, string attributeName)
        {
            return AttributeRealizationQuery.GetValuesForAttribute(orgId, repId, attributeName, mStorageFiles);
        }

        HashSet<int> IDataQuery.GetSourceObjectIdsForAttribute(uint orgId, RepId repId, long attributeId)
        {
            // attributeId is passed as a long; the result set holds int object ids.
            return AttributeRealizationQuery.GetSourceObjectIdsForAttribute(orgId, repId, attributeId, mStorageFiles);
        }

        HistoryBase[] IDataQuery.GetRevisionHistory(uint orgId, RepId repId, long itemId, Guid trId)
        {
            // The trId argument is not passed to the history query; the branch name provider is,
            // so history entries can carry branch names.
            return HistoryQuery.GetRevisionHistory(
                orgId, repId, (int)itemId, mBranchNameProvider, mStorageFiles, mSeidCache, mBlobIndexCache
                );
        }

        ReviewInfo IDataQuery.GetReviewInfo(uint orgId, RepId repId, long id)
        {
            return ReviewQuery.GetReviewInfo(orgId, repId, (int)id, mStorageFiles, mSeidCache);
        }

        CodeReviewStatus IDataQuery.GetReviewStatus(uint orgId, RepId repId, long id)
        {
            return ReviewQuery.GetReviewStatus(orgId, repId, (int)id, mStorageFiles);
        }

        ReviewCommentInfo IDataQuery.GetReviewCommentInfo(uint orgId, RepId repId, long id)
        {
            return ReviewCommentQuery.GetReviewCommentInfo(orgId, repId, (int)id, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        CodeReviewCommentInfo IDataQuery.GetCodeReviewCommentInfo(uint orgId, RepId repId, long id)
        {
            return ReviewCommentQuery.GetCodeReviewCommentInfo(orgId, repId, (int)id, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// Public rather than an explicit interface member. Reads the raw reviewer rows for the
        /// review, then turns each stored user id into a SEID through the repository SEID cache and
        /// casts the stored status number to CodeReviewStatus. The list is sized to the row count;
        /// no rows gives an empty list.
        /// </summary>
        public List<CodeReviewerInfo> GetCodeReviewReviewers(uint orgId, RepId repId, long reviewId)
        {
            List<ReviewUserRow> rows = ReviewQuery.GetReviewUsers(orgId, repId, (int)reviewId, mStorageFiles);
            List<CodeReviewerInfo> reviewers = new List<CodeReviewerInfo>(rows.Count);
            foreach (ReviewUserRow row in rows)
            {
                reviewers.Add(new CodeReviewerInfo
                {
                    Reviewer = mSeidCache.GetRepositorySeid(orgId, repId, row.UserId),
                    Status = (CodeReviewStatus)row.Status
                });
            }
            return reviewers;
        }

        public List<ReviewInfo> GetCodeReviewsByTypeId(uint orgId, RepId repId, ObjectType type, long id)
        {
            return ReviewQuery.GetReviewsByTypeId(orgId, repId, type, (int)id, mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// Copies the long ids into an int set sized to the input before querying; branchIds must
        /// not be null.
        /// </summary>
        public List<ReviewInfo> GetMergeRequestsByBranchIds(uint orgId, RepId repId, HashSet<long> branchIds)
        {
            HashSet<int> intBranchIds = new HashSet<int>(branchIds.Count);
            foreach (long brId in branchIds)
            {
                intBranchIds.Add((int)brId);
            }

            return ReviewQuery.GetMergeRequestsByBranchIds(orgId, repId, intBranchIds, mStorageFiles, mSeidCache);
        }

        List<MarkerInfo> IDataQuery.GetMarkerList(uint orgId, RepId repId)
        {
            return LabelQuery.GetAllLabels(orgId, repId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<BranchInfo> IDataQuery.GetBranchInfoList(uint orgId, RepId repId)
        {
            // Loads all branches, then fills in their full names in place, as the id and GUID list
            // overloads do.
            List<BranchInfo> branches = BranchQuery.GetAllBranches(orgId, repId, mStorageFiles, mSeidCache, mBlobIndexCache);
            BranchNameResolver.ResolveBranchNames(orgId, repId, branches, mBranchNameProvider);
            return branches;
        }

        int IDataQuery.GetBranchCount(uint orgId, RepId repId)
        {
            // Counts raw branch rows without building BranchInfo objects or resolving names.
            return BranchQuery.GetAllBranchRows(orgId, repId, mStorageFiles).Count;
        }

        List<BranchInfo> IDataQuery.GetChildBranches(uint orgId, RepId repId, long brId)
        {
            // The name provider goes straight to the helper here instead of a separate
            // ResolveBranchNames pass.
            return BranchQuery.GetChildBranchInfoList(orgId, repId, (int)brId, mBranchNameProvider, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<LinkInfo> IDataQuery.GetLinkList(uint orgId, RepId repId)
        {
            return LinkQuery.GetAllLinks(orgId, repId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        ItemInfo IDataQuery.GetItemInfo(uint orgId, RepId repId, long itemId)
        {
            return ItemQuery.GetItemInfo(orgId, repId, (int)itemId, mStorageFiles, mSeidCache);
        }

        string[] IDataQuery.GetLastItemNames(uint orgId, RepId repId, long[] itemIds, Guid trId)
        {
            // Uses the same cache set as the tree readers plus the transaction registry and trId,
            // so names are resolved in the context of the given transaction id.
            return LastItemNameResolver.GetLastItemNames(orgId, repId, itemIds, mStorageFiles, mSeidCache, mItemNameCache, mChildItemIndexCache, mRevisionIndexCache, mTreeCache, mTransactions, trId);
        }

        /// <summary>
        /// The only method that uses the SEID activator and the ACL id cache; it returns nothing.
        /// </summary>
        void IDataQuery.ExecuteRepositoryQuery(uint orgId, RepId repId, string query)
        {
            QueryExecutor.ExecuteRepositoryQuery(
                orgId, repId, query, mStorageFiles, mSeidActivator, mSeidCache, mTreeCache, mAclIdCache);
        }

        ServerBranchExplorerData IDataQuery.GetBranchExplorer(uint orgId, RepId repId, DateTime start, DateTime end, BranchExplorerOptions options)
        {
            return BranchExplorerQuery.GetBranchExplorerData(orgId, repId, start, end, options, mBranchNameProvider, mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// Dispatches a parsed query on its object type, passing its conditions, limit and offset.
        /// Only the branch, attribute entity, label, changeset, review and change review comment
        /// helpers receive the query's order-by field and direction; the other types ignore
        /// ordering. Attribute and Link map to realization searches, while AttributeEntity and
        /// LinkEntity map to the attribute and link definitions.
        /// </summary>
        IList IDataQuery.GetObjectsForRepositoryQuery(uint orgId, RepId repId, Query query)
        {
            switch (query.ObjectType)
            {
                case EnumQueryObjectType.MoveRealization:
                    return MoveRealizationQuery.FindMoveRealizations(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        mStorageFiles, mSeidCache, mRevisionIndexCache);
                case EnumQueryObjectType.RemovedRealization:
                    // Removed realizations are served by the same move-realization helper, through
                    // its remove-specific search.
                    return MoveRealizationQuery.FindRemoveRealizations(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        mStorageFiles, mSeidCache, mRevisionIndexCache);
                case EnumQueryObjectType.Branch:
                    return BranchQuery.FindBranches(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        query.OrderByFieldType, query.OrderByType,
                        mBranchNameProvider, mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Revision:
                    return RevisionQuery.FindRevisions(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.LinkEntity:
                    return LinkQuery.FindLinks(orgId, repId, query.Conditions, query.Limit, query.Offset,
                        mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.AttributeEntity:
                    return AttributeQuery.FindAttributes(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        query.OrderByFieldType, query.OrderByType,
                        mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Attribute:
                    return AttributeRealizationQuery.FindAttributeRealizations(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Marker:
                    return LabelQuery.FindLabels(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        query.OrderByFieldType, query.OrderByType,
                        mBranchNameProvider, mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Changeset:
                    return ChangesetQuery.FindCompleteChangesets(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        query.OrderByFieldType, query.OrderByType,
                        mBranchNameProvider, mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Shelve:
                    return ChangesetQuery.FindShelves(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Link:
                    return LinkQuery.FindLinkRealizations(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Merge:
                    return LinkQuery.FindMergeLinkRealizations(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        mBranchNameProvider, mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.SecuredPath:
                    // A SecuredPathQuery instance is created per query, as in GetObjectType.
                    SecuredPathQuery securedPathQuery = new SecuredPathQuery(mStorageFiles, mSeidCache);
                    return securedPathQuery.FindExtendedSecuredPaths(
                        orgId, repId, query.Conditions, query.Limit, query.Offset, mBranchNameProvider);
                case EnumQueryObjectType.ReplicationSource:
                    return ReplicationSourceQuery.FindReplicationSources(
                        orgId, repId, query.Conditions, query.Limit, query.Offset, mStorageFiles);
                case EnumQueryObjectType.ReplicationLog:
                    return ReplicationSourceQuery.FindReplicationLogs(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        mStorageFiles, mSeidCache);
                case EnumQueryObjectType.Review:
                    return ReviewQuery.FindReviews(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        query.OrderByFieldType, query.OrderByType,
                        mStorageFiles, mSeidCache);
                case EnumQueryObjectType.ReviewComment:
                    return ReviewCommentQuery.FindReviewComments(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.ChangeReviewComment:
                    return ReviewCommentQuery.FindChangeReviewComments(
                        orgId, repId, query.Conditions, query.Limit, query.Offset,
                        query.OrderByFieldType, query.OrderByType,
                        mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.User:
                    return SeidQuery.FindUsers(orgId, repId, query.Conditions, query.Limit, query.Offset, mStorageFiles);
                default:
                    // Any object type without a case above fails with NotSupportedException naming
                    // the type.
                    throw new NotSupportedException(string.Format(
                        "find is not supported for object '{0}'", query.ObjectType));
            }
        }

        long IDataQuery.GetNextRepositoryObjectId(uint orgId, RepId repId)
        {
            // Object id allocation is delegated entirely to the sequences object given to the
            // constructor.
            return mSequences.GetNextRepositoryObjectId(orgId, repId);
        }

        /// <summary>
        /// Reserves count object ids in one call and expands the returned first id into a list of
        /// consecutive ids, which relies on the reserved block being contiguous. For count 3 and a
        /// first id of 100 the list is 100, 101, 102; for count 0 the loop does not run and the
        /// list is empty, though the sequences object is still called.
        /// </summary>
        List<long> IDataQuery.GetNextRepositoryObjectIds(uint orgId, RepId repId, int count)
        {
            int firstId = mSequences.GetNextRepositoryObjectIds(orgId, repId, count);

            List<long> ids = new List<long>();
            for (int i=0; i<count; i++)
                ids.Add(firstId + i);

            return ids;
        }

        /// <summary>
        /// The bulk-operation id call and its persist call below both go to the same sequences
        /// object with no extra work here.
        /// </summary>
        long IDataQuery.GetNextRepositoryObjectIdForBulkOperation(uint orgId, RepId repId)
        {
            return mSequences.GetNextRepositoryObjectIdForBulkOperation(orgId, repId);
        }

        void IDataQuery.MakePersistentRepositoryObjectIdAfterBulkOperation(uint orgId, RepId repId)
        {
            mSequences.MakePersistentRepositoryObjectIdAfterBulkOperation(orgId, repId);
        }

        long IDataQuery.GetNextChangesetId(uint orgId, RepId repId)
        {
            return mSequences.GetNextChangesetId(orgId, repId);
        }

        /// <summary>
        /// Unlike GetNextRepositoryObjectIds, the single long returned for a batch of changeset ids
        /// is passed back as is, not expanded into a list.
        /// </summary>
        long IDataQuery.GetNextChangesetIds(uint orgId, RepId repId, int count)
        {
            return mSequences.GetNextChangesetIds(orgId, repId, count);
        }

        long IDataQuery.GetNextShelveId(uint orgId, RepId repId)
        {
            return mSequences.GetNextShelveId(orgId, repId);
        }

        void IDataQuery.NotifyChangesetId(uint orgId, RepId repId, long changesetId)
        {
            // The changeset id is narrowed to int before it is reported to the sequences object.
            mSequences.NotifyLastUsedChangesetId(orgId, repId, (int)changesetId);
        }

        /// <summary>
        /// Revision, branch, changeset and item GUIDs go to their own tables and return that result
        /// directly, with no fallback. Unknown tries reviews first and then revisions, treating -1
        /// as a miss; if both miss, and for every other type, the GUID table is tried. For example,
        /// a Link GUID goes straight to the GUID table and yields -1 when absent there.
        /// </summary>
        long IDataQuery.GetObjectIdFromGuid(uint orgId, RepId repId, Guid guid, ObjectType type)
        {
            // Declared before the switch because both the Unknown case and the GUID-table fallback
            // assign it.
            long id;

            switch (type)
            {
                case ObjectType.Revision:
                    return RevisionQuery.GetRevisionIdFromGuid(orgId, repId, guid, mStorageFiles);
                case ObjectType.Branch:
                    return BranchQuery.GetBranchIdFromGuid(orgId, repId, guid, mStorageFiles);
                case ObjectType.ChangeSet:
                    return ChangesetQuery.GetChangesetIdFromGuid(orgId, repId, guid, mStorageFiles);
                case ObjectType.Item:
                    return ItemQuery.GetItemIdFromGuid(orgId, repId, guid, mStorageFiles);
                case ObjectType.Unknown:
                    // search in reviews and revisions
                    id = ReviewQuery.GetReviewIdFromGuid(orgId, repId, guid, mStorageFiles);
                    if (id != -1)
                        return id;

                    id = RevisionQuery.GetRevisionIdFromGuid(orgId, repId, guid, mStorageFiles);
                    if (id != -1)
                        return id;

                    break;
            }

            // fall back to guid table
            List<Guid> guids = new List<Guid>();
            guids.Add(guid);

            Dictionary<Guid, long> mappedGuids = GuidTableQuery.GetGuidTableIndexedByGuid(orgId, repId, guids, mStorageFiles);

            if (mappedGuids.TryGetValue(guid, out id))
                return id;

            return -1;
        }

        Dictionary<Guid, long> IDataQuery.GetGuidTable(uint orgId, RepId repId, List<Guid> guids)
        {
            return GuidTableQuery.GetGuidTableIndexedByGuid(orgId, repId, guids, mStorageFiles);
        }

        Dictionary<Guid, long> IDataQuery.GetFullGuidTable(uint orgId, RepId repId)
        {
            // This overload takes no GUID list and returns the repository's whole GUID table.
            return GuidTableQuery.GetGuidTableIndexedByGuid(orgId, repId, mStorageFiles);
        }

        /// <summary>
        /// Revision, branch and changeset ids return their own table's GUID directly; items read
        /// the full ItemInfo and give Guid.Empty when it is missing. Other types use the GUID
        /// table, keyed by the original long id, and a miss gives Guid.Empty.
        /// </summary>
        Guid IDataQuery.GetGuidFromObjectId(uint orgId, RepId repId, long objId, ObjectType type)
        {
            int intId = (int)objId;

            switch (type)
            {
                case ObjectType.Revision:
                    return RevisionQuery.GetRevisionGuidFromId(orgId, repId, intId, mStorageFiles, mRevisionIndexCache);
                case ObjectType.Branch:
                    return BranchQuery.GetBranchGuidFromId(orgId, repId, intId, mStorageFiles);
                case ObjectType.ChangeSet:
                    return ChangesetQuery.GetChangesetGuidFromId(orgId, repId, intId, mStorageFiles);
                case ObjectType.Item:
                    ItemInfo itemInfo = ItemQuery.GetItemInfo(orgId, repId, intId, mStorageFiles, mSeidCache);
                    if (itemInfo == null)
                        return Guid.Empty;

                    return itemInfo.GUID;
            }

            // fall back to guid table
            List<long> keys = new List<long>();
            keys.Add(objId);

            Dictionary<long, Guid> mappedIds = GuidTableQuery.GetGuidTableIndexedById(orgId, repId, keys, mStorageFiles);

            Guid guid;
            if (!mappedIds.TryGetValue(objId, out guid))
                return Guid.Empty;

            return guid;
        }

        Guid[] IDataQuery.GetGuidsFromObjectIds(uint orgId, RepId repId, long[] objIds)
        {
            // Writes this debug line on every call.
            mLog.Debug("DataQuery.GetGuidsFromObjectIds - implementation needs optimization");

            // All ids go to the generic GUID table in one query; GetGuids then puts the results
            // back in input order.
            Dictionary<long, Guid> mappedIds = GuidTableQuery.GetGuidTableIndexedById(
                orgId, repId, new List<long>(objIds), mStorageFiles);

            return GetGuids(objIds, mappedIds);
        }

        Guid[] IDataQuery.GetItemGuidsFromItemIds(uint orgId, RepId repId, long[] itemIds, Guid trId)
        {
            // Item GUIDs come from an item-specific helper that takes the transaction registry and
            // trId; the revision variant below takes neither.
            Dictionary<long, Guid> mappedIds = GuidTableQuery.GetItemGuidsIndexedById(
                orgId, repId, itemIds, mStorageFiles, mTransactions, trId);

            return GetGuids(itemIds, mappedIds);
        }

        Guid[] IDataQuery.GetRevisionGuidsFromRevisionIds(uint orgId, RepId repId, long[] revIds)
        {
            Dictionary<long, Guid> mappedIds = GuidTableQuery.GetRevisionGuidsIndexedById(
                orgId, repId, revIds, mStorageFiles);

            return GetGuids(revIds, mappedIds);
        }

        ReplicatedChangesetInfo IDataQuery.GetFirstChangesetOnBranch(uint orgId, RepId repId, Guid brGuid)
        {
            return BranchQuery.GetFirstChangesetOnBranch(
                orgId, repId, brGuid, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        ReplicatedChangesetInfo[] IDataQuery.GetReplicatedChangesetsOnBranch(uint orgId, RepId repId, Guid brGuid)
        {
            return BranchQuery.GetReplicatedChangesetsOnBranch(
                orgId, repId, brGuid, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        MergeLink[] IDataQuery.GetMergeLinksOnBranch(uint orgId, RepId repId, Guid brGuid)
        {
            // The branch GUID is first turned into an id; -1 means no such branch and gives an
            // empty array without querying merge links.
            long brId = BranchQuery.GetBranchIdFromGuid(orgId, repId, brGuid, mStorageFiles);
            if (brId == -1)
                return new MergeLink[0];

            return LinkQuery.GetMergeLinksAffectingBranch(orgId, repId, (int)brId, mStorageFiles);
        }

        MergeLink[] IDataQuery.GetMergeLinksOnRepository(uint orgId, RepId repId, DateTime from)
        {
            return LinkQuery.GetMergeLinksFromDate(orgId, repId, from, mStorageFiles);
        }

        ReplicatedChangesetInfo IDataQuery.GetParentChangesetForBranch(uint orgId, RepId repId, Guid id)
        {
            return ChangesetQuery.GetParentChangesetForBranch(orgId, repId, id, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        TriggerInfo[] IDataQuery.GetAllTriggers(uint orgId, RepositoryType repositoryType)
        {
            // Trigger lookups take only the organization and repository type, with no RepId, so
            // they are not tied to one repository.
            return TriggerQuery.GetAllTriggers(orgId, repositoryType, mStorageFiles, mSeidCache);
        }

        List<RevisionInfo> IDataQuery.GetItemRevisionInfos(uint orgId, RepId repId, long itemId)
        {
            return RevisionQuery.GetItemRevisionInfos(orgId, repId, (int)itemId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        TriggerInfo[] IDataQuery.GetTriggers(uint orgId, EnumTriggerType type, EnumTriggerEventType subtype, RepositoryType repositoryType)
        {
            return TriggerQuery.FindTriggersByType(orgId, type, subtype, repositoryType, mStorageFiles, mSeidCache);
        }

        TriggerInfo IDataQuery.GetTrigger(uint orgId, EnumTriggerType type, EnumTriggerEventType subtype, int position, RepositoryType repositoryType)
        {
            return TriggerQuery.FindTriggerByTypeAndPosition(orgId, type, subtype, position, repositoryType, mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// The non-generic list is read with a long loop variable, so each element is unboxed as a
        /// long; an element that is not a boxed long throws InvalidCastException before the
        /// narrowing to int.
        /// </summary>
        List<ReplicationSourceInfo> IDataQuery.GetReplicationSourcesForObjects(uint orgId, RepId repId, IList iobjids)
        {
            List<int> objIds = new List<int>(iobjids.Count);
            foreach (long id in iobjids)
                objIds.Add((int)id);

            return ReplicationSourceQuery.GetReplicationSourcesForObjects(orgId, repId, objIds, mStorageFiles);
        }

        TriggerInfo IDataQuery.GetTrigger(uint orgId, long triggerId)
        {
            return TriggerQuery.FindTriggerById(orgId, (int)triggerId, mStorageFiles, mSeidCache);
        }

        int IDataQuery.GetNextTriggerPosition(uint orgId, EnumTriggerType type, EnumTriggerEventType subtype, RepositoryType repositoryType)
        {
            return TriggerQuery.GetNextTriggerPosition(
                orgId, type, subtype, repositoryType, mStorageFiles);
        }

        MergeConnectionsData IDataQuery.GetMergeConnections(uint orgId, RepId repId, MergeOptions options)
        {
            // The retriever is bound to one organization and repository, so a new one is built for
            // each call.
            MergeConnectionsRetriever mergeConnectionsRetriever = new MergeConnectionsRetriever(orgId, repId, mStorageFiles);
            return mergeConnectionsRetriever.GetMergeConnections(options);
        }

        long IDataQuery.GetLastChangesetOnBranch(uint orgId, RepId repId, long brId)
        {
            return ChangesetQuery.GetLastChangesetOnBranch(orgId, repId, (int)brId, mStorageFiles);
        }

        ChangesetInfo IDataQuery.GetNewestChangesetForRepository(uint orgId, RepId repId)
        {
            return ChangesetQuery.GetNewestChangesetForRepository(orgId, repId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// Finds the revision for cmpath in the changeset through GetChangesetTreeRevId; -1 means
        /// no valid root or no match and gives null without reading a tree.
        /// </summary>
        TreeNode IDataQuery.GetChangesetTree(uint orgId, RepId repId, long csetId, bool bIgnoreCase, string cmpath, Guid trId)
        {
            int revId = GetChangesetTreeRevId(orgId, repId, (int)csetId, bIgnoreCase, cmpath, trId);
            if (revId == -1)
                return null;

            return TreeReader.Read(
                orgId, repId, revId, mStorageFiles, mSeidCache,
                mItemNameCache, mChildItemIndexCache, mRevisionIndexCache, mTreeCache,
                mTransactions, trId);
        }

        List<long> IDataQuery.GetParentItemIdsFromPath(uint orgId, RepId repId, long csetId, string cmpath, bool bIgnoreCase)
        {
            // There is no trId parameter here, so the root revision is looked up with the implicit
            // transaction constant.
            int revId = TreeReader.GetValidRootRevId(
                orgId, repId, (int)csetId, mStorageFiles, mTreeCache,
                mTransactions, Constants.IMPLICIT_TRANSACTION);

            if (revId == -1)
                return null;

            // The path is passed as a span; unlike the single-revision path lookup, this search is
            // also given the revision index cache.
            return TreeReader.FindParentsForPath(
                orgId, repId, revId, bIgnoreCase, cmpath.AsSpan(), mStorageFiles,
                mItemNameCache, mChildItemIndexCache, mRevisionIndexCache, mTreeCache);
        }

        /// <summary>
        /// Resolves each changeset's revision for cmpath with case-sensitive matching (bIgnoreCase
        /// is fixed to false), then reads all trees in one call. A changeset without a valid root
        /// or path keeps -1 in its slot, and the array is passed on as is, so each slot lines up by
        /// index with csetIds.
        /// </summary>
        TreeNode[] IDataQuery.GetChangesetTrees(uint orgId, RepId repId, long[] csetIds, string cmpath, Guid trId)
        {
            int[] revIds = new int[csetIds.Length];

            for (int i = 0; i < csetIds.Length; i++)
            {
                revIds[i] = GetChangesetTreeRevId(orgId, repId, (int)csetIds[i], false, cmpath, trId);
            }

            return TreeReader.ReadMany(
                orgId, repId, revIds, mStorageFiles, mSeidCache,
                mItemNameCache, mChildItemIndexCache, mRevisionIndexCache, mTreeCache,
                mTransactions, trId);
        }

        TreeNode IDataQuery.GetChangesetTreeForRevision(uint orgId, RepId repId, long revId, Guid trId)
        {
            // Reads the tree from the given revision id directly, with no root or path resolution.
            return TreeReader.Read(
                orgId, repId, (int)revId, mStorageFiles, mSeidCache,
                mItemNameCache, mChildItemIndexCache, mRevisionIndexCache, mTreeCache,
                mTransactions, trId);
        }

        int IDataQuery.GetChangesetsCount(uint orgId, RepId repId)
        {
            return ChangesetQuery.GetChangesetsCount(orgId, repId, mStorageFiles);
        }

        bool IDataQuery.CanDeleteChangeset(uint orgId, RepId repId, long csetId, Guid trId)
        {
            // csetId is passed as a long and trId is not forwarded.
            return ChangesetQuery.CanDeleteChangeset(orgId, repId, csetId, mStorageFiles);
        }

        void IDataQuery.CheckCanDeleteChangesets(uint orgId, RepId repId, List<long> csetIds)
        {
            ChangesetQuery.CheckCanDeleteChangesets(orgId, repId, csetIds, mStorageFiles);
        }

        List<BranchHead> IDataQuery.GetBranchesHead(uint orgId, RepId repId)
        {
            return BranchQuery.GetBranchesHead(orgId, repId, mStorageFiles);
        }

        List<BranchHead> IDataQuery.GetBranchesHead(uint orgId, RepId repId, IList<Guid> branches)
        {
            // Restricts the heads to the given branch GUIDs; the overload above returns the heads
            // of all branches.
            return BranchQuery.GetBranchesHead(orgId, repId, branches, mStorageFiles);
        }

        ReplicationSourceInfo IDataQuery.GetReplicationSourceInfo(uint orgId, RepId repId, Guid sourceGuid)
        {
            return ReplicationSourceQuery.GetReplicationSourceInfo(orgId, repId, sourceGuid, mStorageFiles);
        }

        ReplicationSourceInfo IDataQuery.GetReplicationSourceInfo(uint orgId, RepId repId, string server, string repositoryName)
        {
            return ReplicationSourceQuery.GetReplicationSourceInfo(orgId, repId, server, repositoryName, mStorageFiles);
        }

        List<string> IDataQuery.GetReplicationSourceServerNames(uint orgId, RepId repId)
        {
            return ReplicationSourceQuery.GetReplicationSourceServerNames(orgId, repId, mStorageFiles);
        }

        List<Guid> IDataQuery.GetExistingCsets(uint orgId, RepId repId, List<Guid> csGuids)
        {
            return ChangesetQuery.GetExistingCsets(orgId, repId, csGuids, mStorageFiles);
        }

        List<BranchCandidates> IDataQuery.GetBranchesCandidates(
            uint orgId, RepId repId, List<Guid> branches, Guid excludedReplicationSource)
        {
            return BranchQuery.GetBranchesCandidates(
                orgId, repId, branches, excludedReplicationSource, mStorageFiles);
        }

        List<ServerSyncBranchInfo> IDataQuery.GetSyncBranches(uint orgId, RepId repId, List<Guid> brGuids)
        {
            return BranchQuery.GetSyncBranches(orgId, repId, brGuids, mBranchNameProvider, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<ChangesetInfo> IDataQuery.GetChangesets(uint orgId, RepId repId, List<Guid> csGuids)
        {
            // A null or empty GUID list returns null, whereas the object-id overload further down
            // returns an empty list.
            if (csGuids == null || csGuids.Count == 0)
                return null;

            return ChangesetQuery.GetChangesetsByGuids(orgId, repId, csGuids, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<NewSyncBranchInfo> IDataQuery.GetNewSyncBranchesInfo(
            uint orgId, RepId repId, List<ServerSyncBranchInfo> branches)
        {
            return BranchQuery.GetNewSyncBranchesInfo(orgId, repId, branches, mStorageFiles);
        }

        List<ChangesetInfo> IDataQuery.GetChangesetsWithoutChildrenOnBranch(uint orgId, RepId repId, long brId)
        {
            return ChangesetQuery.GetChangesetsWithoutChildrenOnBranch(
                orgId, repId, (int)brId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        RevisionMerge[] IDataQuery.GetRevisionMerges(uint orgId, RepId repId, long id, ObjectType type)
        {
            // Explicit interface members cannot be called on this directly, so the cast to
            // IDataQuery is needed to reach the five-argument overload, here with
            // MergeChangeType.All.
            return ((IDataQuery)this).GetRevisionMerges(orgId, repId, id, type, MergeChangeType.All);
        }

        RevisionMerge[] IDataQuery.GetRevisionMerges(uint orgId, RepId repId, long id, ObjectType type, MergeChangeType changeType)
        {
            // Supports changesets, branches, items and link realizations; any other type throws
            // NotSupportedException.
            if (type == ObjectType.ChangeSet)
            {
                return RevisionMergeQuery.GetRevisionMergesForChangeset(
                    orgId, repId, (int)id, changeType, mStorageFiles, mSeidCache, mBlobIndexCache);
            }
            else if (type == ObjectType.Branch)
            {
                return RevisionMergeQuery.GetRevisionMergesForBranch(
                    orgId, repId, (int)id, changeType, mStorageFiles, mSeidCache, mBlobIndexCache);
            }
            else if (type == ObjectType.Item)
            {
                return RevisionMergeQuery.GetRevisionMergesForItem(
                    orgId, repId, (int)id, changeType, mStorageFiles, mSeidCache, mBlobIndexCache);
            }
            else if (type == ObjectType.LinkRealization)
            {
                return RevisionMergeQuery.GetRevisionMergesForLinkRealization(
                    orgId, repId, (int)id, changeType, mStorageFiles, mSeidCache, mBlobIndexCache);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        List<RevisionMergeData> IDataQuery.GetRevisionMergeDatas(uint orgId, RepId repId, long id, ObjectType type, MergeChangeType changeType)
        {
            // Accepts the same four object types as GetRevisionMerges and also throws for any
            // other.
            if (type == ObjectType.ChangeSet)
            {
                return RevisionMergeQuery.GetRevisionMergeDataForCset(
                    orgId, repId, (int)id, changeType, mStorageFiles);
            }
            else if (type == ObjectType.Item)
            {
                return RevisionMergeQuery.GetRevisionMergeDataForItem(
                    orgId, repId, (int)id, changeType, mStorageFiles);
            }
            else if (type == ObjectType.Branch)
            {
                return RevisionMergeQuery.GetRevisionMergeDataForBranch(
                    orgId, repId, (int)id, changeType, mStorageFiles);
            }
            else if (type == ObjectType.LinkRealization)
            {
                return RevisionMergeQuery.GetRevisionMergeDataForLinkRealization(
                    orgId, repId, (int)id, changeType, mStorageFiles);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        List<ChangesetInfo> IDataQuery.GetChangesets(uint orgId, RepId repId, List<long> objIds)
        {
            // A null or empty list gives a new empty list without reading storage.
            if (objIds == null || objIds.Count == 0)
                return new List<ChangesetInfo>();

            // Ids are narrowed into a set, so duplicate ids are queried once.
            HashSet<int> intIds = new HashSet<int>();
            foreach (long lId in objIds)
                intIds.Add((int)lId);

            return ChangesetQuery.GetChangesetsByObjectIds<ChangesetInfo>(
                orgId, repId, intIds, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        long IDataQuery.GetBranchIdByChangesetId(uint orgId, RepId repId, long csId)
        {
            // A negative changeset id returns -1 without reading storage.
            if (csId < 0)
                return -1;

            return ChangesetQuery.GetBranchIdByChangesetId(orgId, repId, (int)csId, mStorageFiles);
        }

        Dictionary<long, long> IDataQuery.GetBranchIdsByChangesetIds(
            uint orgId, RepId repId, HashSet<long> csIds)
        {
            // A null or empty set gives an empty dictionary; otherwise the long ids are passed on
            // without narrowing.
            if (csIds == null || csIds.Count == 0)
                return new Dictionary<long, long>(0);

            return ChangesetQuery.GetBranchIdsByChangesetIds(
                orgId, repId, csIds, mStorageFiles);
        }

        Guid IDataQuery.GetChangesetGuidByChangesetId(uint orgId, RepId repId, long csId)
        {
            return ChangesetQuery.GetChangesetGuidByChangesetId(orgId, repId, (int)csId, mStorageFiles);
        }

        List<string> IDataQuery.GetExistingLabelsNames(uint orgId, RepId repId, List<string> names)
        {
            return LabelQuery.GetExistingLabelsNames(orgId, repId, names, mStorageFiles);
        }

        HashSet<long> IDataQuery.GetExistingBranches(uint orgId, RepId repId, List<long> brIds)
        {
            return BranchQuery.GetExistingBranches(orgId, repId, brIds, mStorageFiles);
        }

        List<BranchName> IDataQuery.GetExistingBranchesNames(
            uint orgId, RepId repId, List<BranchName> names)
        {
            return BranchQuery.GetExistingBranchesNames(orgId, repId, names, mStorageFiles);
        }

        bool IDataQuery.BranchExists(uint orgId, RepId repId, long brId)
        {
            return BranchQuery.ExistsBranch(orgId, repId, (int)brId, mStorageFiles);
        }

        bool IDataQuery.ChangesetExists(uint orgId, RepId repId, long csetId)
        {
            // Existence by id; the overload below checks by changeset GUID.
            return ChangesetQuery.ExistsCsets(orgId, repId, (int)csetId, mStorageFiles);
        }

        bool IDataQuery.ChangesetExists(uint orgId, RepId repId, Guid csetGuid)
        {
            return ChangesetQuery.ExistsCset(orgId, repId, csetGuid, mStorageFiles);
        }

        SEID IDataQuery.GetChangesetOwner(uint orgId, RepId repId, long csetId)
        {
            return ChangesetQuery.GetChangesetOwner(orgId, repId, (int)csetId, mSeidCache, mStorageFiles);
        }

        string IDataQuery.GetFullBranchName(uint orgId, RepId repId, long brId)
        {
            // The long branch id goes to the name resolver unnarrowed, with the shared branch name
            // provider.
            return BranchNameResolver.GetFullBranchName(orgId, repId, brId, mBranchNameProvider);
        }

        ICollection<long> IDataQuery.GetMoveCandidates(uint orgId, RepId repId, ChangesetInfo csetInfo)
        {
            return ChangesetQuery.GetMoveCandidates(orgId, repId, csetInfo, mStorageFiles);
        }

        void IDataQuery.FlushTreeCache(uint orgId, RepId repId)
        {
            // Clears the tree cache object returned for this organization and repository.
            mTreeCache.GetRepositoryTreeCache(orgId, repId).Clear();
        }

        List<ChangesetInfo> IDataQuery.GetChangesetsOnBranch(uint orgId, RepId repId, long brId)
        {
            // Passes null as the fourth argument of the branch changeset query.
            return BranchQuery.GetChangesetsOnBranch(orgId, repId, (int)brId, null, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        FileToUploadInfo IDataQuery.GetFileToUploadInfo(uint orgId, RepId repId, Guid fileToUploadId)
        {
            return FileToUploadInfoQuery.GetFileToUploadInfo(orgId, repId, fileToUploadId, mStorageFiles);
        }

        List<FileToUploadInfo> IDataQuery.GetFilesToUploadInfoOlderThan(uint orgId, RepId repId, DateTime utcDate)
        {
            return FileToUploadInfoQuery.GetFilesToUploadInfoOlderThan(orgId, repId, utcDate, mStorageFiles);
        }

        Dictionary<Guid, FileToUploadInfo> IDataQuery.GetFilesToUploadInfoIndexedById(uint orgId, RepId repId, List<Guid> fileToUploadIds)
        {
            return FileToUploadInfoQuery.GetFilesToUploadInfoIndexedById(orgId, repId, fileToUploadIds, mStorageFiles);
        }

        int IDataQuery.GetChangesetZeroObjectId(uint orgId, RepId repId)
        {
            return ChangesetQuery.GetChangesetZeroObjectId(orgId, repId, mStorageFiles);
        }

        /// <summary>
        /// Public rather than an explicit interface member. Finds the repository SEID ids whose
        /// name equals the Data of any given reviewer, then reads the reviewer rows for those ids
        /// and statuses and returns each row's review id. No de-duplication is applied, so a review
        /// with several matching rows appears more than once.
        /// </summary>
        public int[] GetReviewIdsByReviewersAndStatus(uint orgId, RepId repId, SEID[] reviewers, int[] statuses)
        {
            // Local predicate captured over reviewers; each call scans the whole array, and an
            // empty reviewers array makes it always false.
            bool isFindSeidByNamePredicate(string reviewer)
            {
                return reviewers.Any(seid => seid.Data == reviewer);
            }

            HashSet<int> reviewerSeidIds = SeidQuery.FindRepositorySeidIdsForName(
                orgId, repId, isFindSeidByNamePredicate, mStorageFiles);

            IEnumerable<ReviewUserRow> rows = ReviewQuery.GetReviewIdsByReviewersAndStatus(
                orgId, repId, reviewerSeidIds, statuses, mStorageFiles);

            return rows.Select(row => row.ReviewId).ToArray();
        }

        /// <summary>
        /// Builds a GUID array the same length and order as ids, looking each id up in the map. For
        /// ids 5 and 7 with only 7 mapped to g the result is Guid.Empty, g; a repeated id gets the
        /// same GUID in each slot.
        /// </summary>
        static Guid[] GetGuids(
            long[] ids,
            Dictionary<long, Guid> mappedGuids)
        {
            Guid[] guids = new Guid[ids.Length];

            for (int i=0; i<ids.Length; i++)
            {
                if (!mappedGuids.TryGetValue(ids[i], out guids[i]))
                    guids[i] = Guid.Empty;
            }

            return guids;
        }

        /// <summary>
        /// Public, and the shared first step of the changeset tree reads. Finds the changeset's
        /// valid root revision under the given transaction id, then searches from that root for the
        /// revision at cmpath; callers treat -1 from either step as no tree.
        /// </summary>
        public int GetChangesetTreeRevId(
            uint orgId, RepId repId, int csetId, bool bIgnoreCase, string cmpath, Guid trId)
        {
            int revId = TreeReader.GetValidRootRevId(
                orgId, repId, csetId, mStorageFiles, mTreeCache, mTransactions,
                trId);

            // Without a valid root the path search is skipped and -1 goes back to the caller.
            if (revId == -1)
                return -1;

            return TreeReader.FindRevisionIdForPath(
                orgId, repId, revId, bIgnoreCase, cmpath, mStorageFiles, mItemNameCache, mChildItemIndexCache,
                mTreeCache);
        }

        MergeChange[] IDataQuery.GetMergeLinkChanges(uint orgId, RepId repId, long mergeLinkId)
        {
            return RevisionMergeQuery.GetMergeLinkChanges(orgId, repId, (int)mergeLinkId, mStorageFiles, mRevisionIndexCache);
        }

        HashSet<long> IDataQuery.GetExistingRevisions(uint orgId, RepId repId, IList<long> revIds)
        {
            // Ids are narrowed into a list sized to the input; revIds must not be null.
            List<int> intids = new List<int>(revIds.Count);
            foreach (long id in revIds)
                intids.Add((int)id);

            return RevisionQuery.GetExistingRevisions(
                orgId, repId, intids, mStorageFiles, mRevisionIndexCache);
        }

        /// <summary>
        /// Only attributes and changesets are supported; each reads the first row matching the GUID
        /// and any other type throws NotSupportedException. The timestamp is copied before the
        /// emptiness check, so the out value is set even when no row is found, and the method
        /// returns true only when the row is not empty.
        /// </summary>
        bool IDataQuery.TryGetObjectTimestamp(
            uint orgId, RepId repId, Guid guid, ObjectType type, out long timestamp)
        {
            if (type == ObjectType.Attribute)
            {
                AttributeRow row = AttributeReader.ReadFirst(
                    new FindByAttributeGuid(guid),
                    mStorageFiles.GetRepositoryAttributesFile(orgId, repId));

                timestamp = row.Timestamp;
                return !AttributeRow.IsEmpty(ref row);
            }
            else if (type == ObjectType.ChangeSet)
            {
                ChangesetRow row = ChangesetReader.ReadFirst(
                    new FindByChangesetGuid(guid),
                    mStorageFiles.GetRepositoryChangesetsFile(orgId, repId));

                timestamp = row.TimeStamp;
                return !ChangesetRow.IsEmpty(ref row);
            }

            throw new NotSupportedException($"TryGetObjectTimestamp not supported for {type}");
        }

        /// <summary>
        /// Used only by the id allocation and changeset id notification methods.
        /// </summary>
        ISequences mSequences;

        /// <summary>
        /// Passed to nearly every query helper; the branch name provider is also built from it.
        /// </summary>
        StorageFiles mStorageFiles;

        /// <summary>
        /// Used only by ExecuteRepositoryQuery, as is the ACL id cache.
        /// </summary>
        SeidActivator mSeidActivator;
        SeidCache mSeidCache;
        ItemNameCache mItemNameCache;
        ChildItemIndexCache mChildItemIndexCache;
        RevisionIndexCache mRevisionIndexCache;
        BlobIndexCache mBlobIndexCache;
        TreeCache mTreeCache;
        AclIdCache mAclIdCache;
        /// <summary>
        /// Created in the constructor rather than injected; it feeds branch name resolution and the
        /// helpers that return branch names.
        /// </summary>
        BranchNameResolver.IDataProvider mBranchNameProvider;
        /// <summary>
        /// Passed only to lookups that take a transaction id, together with that id or the implicit
        /// transaction constant.
        /// </summary>
        ExplicitTransactions mTransactions;

        /// <summary>
        /// Static and shared by all instances; only GetGuidsFromObjectIds writes to it.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("datalayerfs");
    }
}
