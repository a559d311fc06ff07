/*
 * Answers changeset queries for one repository of one organization by reading its memory-mapped
 * storage files through ChangesetReader and the branch, label and link realization readers.
 * Lookups select rows with a find condition and pass them to BuildChangesetInfoList or
 * BuildChangesetInfoBasedOnType. Those builders attach the owner SEID from SeidCache and the
 * comment, which is read by object id through the BlobIndexCache. Generic queries build a
 * condition, add the completed-changeset and hidden-branch conditions, then sort, page and fill in
 * branch names. Deletion checks follow children, labels, branches, and merge and interval links,
 * either for one changeset or for a batch; the class holds no fields, so callers pass in the
 * storage files and caches on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using static Codice.CM.Data.BranchNameResolver;
using Codice.CM.Server;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.Transactions;

namespace DatalayerFs.DataQueries
{
    /// <summary>
    /// Rows carry two identifiers that the methods below keep apart. Id is the object id, used for
    /// comments, link realizations and object-id lookups. ChangesetId is the changeset number, used
    /// for parent links, labels and branch pointers.
    /// </summary>
    internal static class ChangesetQuery
    {
        /// <summary>
        /// Looks up a changeset by number in the committed changesets file. If it is absent there,
        /// and the explicit transaction trId is open on repId, it looks in that transaction's files
        /// instead; otherwise it returns null.
        /// </summary>
        internal static ChangesetInfo FindChangesetByNumber(
            uint orgId,
            RepId repId,
            int csetId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            ExplicitTransactions transactions,
            Guid trId)
        {
            FindByChangesetId condition = new FindByChangesetId(csetId);

            ChangesetRow cset = ChangesetReader.ReadFirst(
                condition, storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref cset))
            {
                // Without an explicit transaction on this repository, a missing row means the
                // number does not exist, so null is returned before any transaction file is
                // touched.
                if (!transactions.IsExplicitTransactionOnRep(repId, trId))
                    return null;

                cset = TransactionReader.ReadChangeset(condition, trId, transactions.Files);
            }

            // Owner and comment are resolved from the row's OwnerId and object Id. A row found
            // only in the transaction therefore goes through the same caches as a committed one.
            SEID owner = seidCache.GetRepositorySeid(
                orgId, repId, cset.OwnerId);

            string comment = GetComment(
                orgId, repId, cset.Id, storageFiles, blobIndexCache);

            return BuildChangesetInfo(
                repId, ref cset, owner, comment);
        }

        /// <summary>
        /// Returns infos in the order of csNumbers, dropping numbers that have no row. Each number
        /// is narrowed to int before the lookup.
        /// </summary>
        internal static List<ChangesetInfo> FindChangesetsByNumber(
            uint orgId,
            RepId repId,
            ICollection<long> csNumbers,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<int> ints = new List<int>(csNumbers.Count);

            foreach (long csetNumber in csNumbers)
            {
                ints.Add((int) csetNumber);
            }

            List<ChangesetRow> rows = ChangesetReader.Read(
                new FindByChangesetIds(ints),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            List<ChangesetInfo> info = BuildChangesetInfoList<ChangesetInfo>(
                orgId, repId, rows, storageFiles,
                seidCache, blobIndexCache);

            // The infos are indexed by changeset number so that the output can follow the caller's
            // order rather than the order the reader returns rows in.
            Dictionary<long, ChangesetInfo> cache = new Dictionary<long, ChangesetInfo>(info.Count);

            foreach (ChangesetInfo item in info)
            {
                cache.Add(item.ChangesetId, item);
            }

            List<ChangesetInfo> result = new List<ChangesetInfo>();
            // A number repeated in csNumbers yields the same ChangesetInfo instance again. For
            // example, [7, 3, 7, 99] with no row for 99 gives [info7, info3, info7].
            foreach (int id in ints)
            {
                if (cache.TryGetValue(id, out ChangesetInfo cachedChangeset))
                {
                    result.Add(cachedChangeset);
                }
            }

            return result;
        }

        /// <summary>
        /// Works like FindChangesetsByNumber but returns ChangesetExtendedInfo with BranchName
        /// filled and keyed by changeset number, so input order does not matter. Numbers with no
        /// row are simply absent from the dictionary.
        /// </summary>
        internal static Dictionary<int, ChangesetExtendedInfo> FindExtendedChangesetsByNumber(
            uint orgId,
            RepId repId,
            HashSet<int> csNumbers,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            IDataProvider branchNameProvider)
        {
            List<ChangesetRow> rows = ChangesetReader.Read(
                new FindByChangesetIds(csNumbers),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            List<ChangesetExtendedInfo> infos = BuildChangesetInfoList<ChangesetExtendedInfo>(
                orgId, repId, rows, storageFiles,
                seidCache, blobIndexCache);

            // Branch names for all rows are resolved in one batch before the rows are indexed.
            SetBranchNamesForChangesets(orgId, repId, infos, branchNameProvider);

            Dictionary<int, ChangesetExtendedInfo> result = new Dictionary<int, ChangesetExtendedInfo>(infos.Count);
            foreach (ChangesetExtendedInfo info in infos)
            {
                // Indexer assignment keeps the last info when two rows share a number, rather than
                // throwing as Add would.
                result[(int) info.ChangesetId] = info;
            }

            return result;
        }

        /// <summary>
        /// Looks up by object id, the value in a row's Id field, unlike FindChangesetByNumber. No
        /// transaction files are consulted.
        /// </summary>
        internal static ChangesetInfo FindChangesetByObjectId(
            uint orgId,
            RepId repId,
            long objId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            ChangesetRow cset = ChangesetReader.ReadFirst(
                new FindByChangesetObjectId((int) objId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            SEID owner = seidCache.GetRepositorySeid(
                orgId, repId, cset.OwnerId);

            string comment = GetComment(
                orgId, repId, cset.Id, storageFiles, blobIndexCache);

            // An empty row reaching BuildChangesetInfo produces null.
            return BuildChangesetInfo(
                repId, ref cset, owner, comment);
        }

        /// <summary>
        /// Returns, as a ReplicatedChangesetInfo, the changeset a branch starts from, located
        /// through GetBranchParentChangeset. Returns null when no branch has this GUID.
        /// </summary>
        internal static ReplicatedChangesetInfo GetParentChangesetForBranch(
            uint orgId,
            RepId repId,
            Guid id,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {

            BranchRow branch = BranchReader.ReadFirst(
                new FindByBranchGuid(id),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branch))
            {
                return null;
            }

            ChangesetRow cset = GetBranchParentChangeset(
                orgId, repId, ref branch, storageFiles);

            SEID owner = seidCache.GetRepositorySeid(
                orgId, repId, cset.OwnerId);

            string comment = GetComment(
                orgId, repId, cset.Id, storageFiles, blobIndexCache);

            return BuildReplicatedChangesetInfo(
                repId, ref cset, owner, comment);
        }

        /// <summary>
        /// Returns the branch changesets, as produced by GetBranchChangesetsWithoutChildren, that
        /// no other changeset of the same branch names as its parent.
        /// </summary>
        internal static List<ChangesetInfo> GetChangesetsWithoutChildrenOnBranch(
            uint orgId,
            RepId repId,
            int brId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ChangesetRow> csets = GetBranchChangesetsWithoutChildren(
                orgId, repId, brId, storageFiles);

            // An empty branch returns a new empty list without calling the comment reader.
            if (csets.Count == 0)
            {
                return new List<ChangesetInfo>(0);
            }

            return BuildChangesetInfoList<ChangesetInfo>(
                orgId, repId, csets, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Returns the row's object Id, not its ChangesetId number. Returns -1 when no changeset
        /// has this GUID.
        /// </summary>
        internal static long GetChangesetIdFromGuid(
            uint orgId,
            RepId repId,
            Guid guid,
            StorageFiles storageFiles)
        {
            ChangesetRow cset = ChangesetReader.ReadFirst(
                new FindByChangesetGuid(guid),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref cset))
                return -1;

            return cset.Id;
        }

        /// <summary>
        /// Maps an object id to its GUID; Guid.Empty signals that no row was found.
        /// </summary>
        internal static Guid GetChangesetGuidFromId(
            uint orgId,
            RepId repId,
            int csetObjId,
            StorageFiles storageFiles)
        {
            ChangesetRow cset = ChangesetReader.ReadFirst(
                new FindByChangesetObjectId(csetObjId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref cset))
                return Guid.Empty;

            return ChangesetRow.GetGuid(ref cset);
        }

        /// <summary>
        /// Same as GetChangesetGuidFromId, but keyed by changeset number instead of object id.
        /// </summary>
        internal static Guid GetChangesetGuidByChangesetId(
            uint orgId,
            RepId repId,
            int csetId,
            StorageFiles storageFiles)
        {
            ChangesetRow cset = ChangesetReader.ReadFirst(
                new FindByChangesetId(csetId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref cset))
                return Guid.Empty;

            return ChangesetRow.GetGuid(ref cset);
        }

        /// <summary>
        /// Answered from the branches file alone: returns the ChangesetId field of the branch row,
        /// or -1 when the branch id is unknown.
        /// </summary>
        internal static long GetLastChangesetOnBranch(
           uint orgId,
           RepId repId,
           int brId,
           StorageFiles storageFiles)
        {
            BranchRow branch = BranchReader.ReadFirst(
                new FindByBranchId(brId),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branch))
                return -1;

            return branch.ChangesetId;
        }

        /// <summary>
        /// Converts whichever row ChangesetReader.ReadNewestChangeset returns. Returns null when
        /// that row is empty.
        /// </summary>
        internal static ChangesetInfo GetNewestChangesetForRepository(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            ChangesetRow cset = ChangesetReader.ReadNewestChangeset(
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref cset))
                return null;

            SEID owner = seidCache.GetRepositorySeid(
                    orgId, repId, cset.OwnerId);

            string comment = GetComment(
                    orgId, repId, cset.Id, storageFiles, blobIndexCache);

            return BuildChangesetInfo(repId, ref cset, owner, comment);
        }

        internal static int GetChangesetsCount(uint orgId, RepId repId, StorageFiles storageFiles)
        {
            return ChangesetReader.Count(
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
        }

        /// <summary>
        /// Decides whether one changeset, given by number, may be deleted. The answer is false for
        /// changeset zero, or when it has a child, a label, another branch pointing at it, an
        /// outgoing link realization or an incoming interval link. The answer is true only when
        /// none of these applies, and a missing number throws CS_NOT_FOUND.
        /// </summary>
        internal static bool CanDeleteChangeset(
            uint orgId,
            RepId repId,
            long csetId,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile changesetsFile =
                storageFiles.GetRepositoryChangesetsFile(orgId, repId);

            ChangesetRow cset = ChangesetReader.ReadFirst(
                new FindByChangesetId((int) csetId),
                changesetsFile);

            if (ChangesetRow.IsEmpty(ref cset))
                throw new CmException("CS_NOT_FOUND", csetId);

            // Changeset zero is recognised by its fixed GUID, not by its number.
            if (ChangesetRow.GetGuid(ref cset) == InternalGuids.ChangesetZero)
                return false;

            // It can not delete a cset that has children.
            ChangesetRow child = ChangesetReader.ReadFirst(
                new FindByChangesetParentId((int) csetId, true), changesetsFile);

            if (!ChangesetRow.IsEmpty(ref child))
                return false;

            // Any label on the changeset blocks deletion; labels are matched by changeset number.
            if (LabelReader.Any(
                    new FindByLabelChangesetId(cset.ChangesetId),
                    storageFiles.GetRepositoryLabelsFile(orgId, repId)))
                return false;

            List<BranchRow> branchesOnChangeset = BranchReader.Read(
                new FindByBranchChangesetId((int) csetId),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            // A branch row pointing at this changeset blocks deletion unless it is the changeset's
            // own branch. For example, changeset 40 on branch 3, with branch 8 also pointing at
            // 40, returns false.
            foreach (BranchRow branch in branchesOnChangeset)
            {
                if (branch.Id != cset.BranchId)
                    return false;
            }

            // Link realizations are matched by object Id (cset.Id), not by number. Any realization
            // that has this changeset as its source blocks deletion.
            List<LinkRealizationRow> links = LinkRealizationReader.Read(
                new FindByLinkRealizationSrcId(cset.Id),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            if (links.Count > 0)
                return false;

            // The interval link is looked up by name on every call. Any realization of it whose
            // destination is this changeset also blocks deletion.
            LinkRow intervalLink = LinkQuery.FindLinkByName(
                orgId, repId, "interval", storageFiles);

            List<LinkRealizationRow> intervalLinks = LinkRealizationReader.Read(
                new FindByLinkRealizationDst(cset.Id, intervalLink.Id),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            return intervalLinks.Count == 0;
        }

        /// <summary>
        /// Batch form of CanDeleteChangeset that throws a CmException naming the first blocking
        /// dependency instead of returning false. Children and link destinations are tolerated when
        /// they are also in csetIds, so a whole chain can be removed together. Numbers that have no
        /// row are skipped.
        /// </summary>
        internal static void CheckCanDeleteChangesets(
            uint orgId,
            RepId repId,
            List<long> csetIds,
            StorageFiles storageFiles)
        {
            // Set of the whole batch, consulted for children and link destinations but not for
            // labels or branches.
            HashSet<long> removedIds = new HashSet<long>(csetIds);

            IMemoryMappedStorageFile changesetsFile =
                storageFiles.GetRepositoryChangesetsFile(orgId, repId);

            IMemoryMappedStorageFile labelsFile =
                storageFiles.GetRepositoryLabelsFile(orgId, repId);

            IMemoryMappedStorageFile branchesFile =
                storageFiles.GetRepositoryBranchesFile(orgId, repId);

            IMemoryMappedStorageFile linkRealizationsFile =
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId);

            // The storage files and the interval link are resolved once, outside the loop.
            LinkRow intervalLink = LinkQuery.FindLinkByName(
                orgId, repId, "interval", storageFiles);

            foreach (long csetId in csetIds)
            {
                ChangesetRow cset = ChangesetReader.ReadFirst(
                    new FindByChangesetId((int)csetId), changesetsFile);

                if (ChangesetRow.IsEmpty(ref cset))
                    continue;

                if (ChangesetRow.GetGuid(ref cset) == InternalGuids.ChangesetZero)
                    throw new CmException("CANNOT_DELETE_CHANGESET_IS_CHANGESET_ZERO");

                // It can not delete a cset that has children.
                List<ChangesetRow> children = ChangesetReader.Read(
                    new FindByChangesetParentId((int) csetId, true), changesetsFile);

                // A child outside the batch aborts the check. A child BranchId of -1 selects the
                // shelveset message, and the child number is reported as an absolute value. For
                // example, deleting [10] when 11 has parent 10 throws, while deleting [10, 11]
                // passes this check.
                foreach (ChangesetRow child in children)
                {
                    if (!removedIds.Contains(child.ChangesetId))
                    {
                        string errorId = child.BranchId == -1 ?
                            "CANNOT_DELETE_CHANGESET_SHELVESET_DEPENDS_ON_IT" :
                            "CANNOT_DELETE_CHANGESET_CHANGESET_DEPENDS_ON_IT";
                        throw new CmException(errorId, csetId, Math.Abs(child.ChangesetId));
                    }
                }

                // Unlike children, a label blocks deletion even when the rest of the batch is
                // being removed. The label's name is read from the label names file for the
                // message.
                LabelRow label = LabelReader.ReadFirst(
                    new FindByLabelChangesetId(cset.ChangesetId),
                    labelsFile);

                if (!LabelRow.IsEmpty(ref label))
                {
                    string labelName = NameReader.ReadName(
                        label.NameOffset,
                        storageFiles.GetRepositoryLabelNamesFile(orgId, repId));

                    throw new CmException(
                        "CANNOT_DELETE_CHANGESET_LABEL_POINTS_TO_IT",
                        csetId, labelName);
                }

                List<BranchRow> branchesOnChangeset = BranchReader.Read(
                    new FindByBranchChangesetId((int)csetId),
                    branchesFile);

                // Same rule as CanDeleteChangeset: only a branch other than the changeset's own
                // stops deletion, and it is reported by branch name.
                foreach (BranchRow branch in branchesOnChangeset)
                {
                    if (branch.Id != cset.BranchId)
                    {
                        string branchName = NameReader.ReadName(
                            branch.NameOffset,
                            storageFiles.GetRepositoryBranchNamesFile(orgId, repId));

                        throw new CmException(
                            "CANNOT_DELETE_CHANGESET_EMPTY_BRANCH_DEPENDS_ON_IT",
                            csetId, branchName);
                    }
                }

                List<LinkRealizationRow> links = LinkRealizationReader.Read(
                    new FindByLinkRealizationSrcId(cset.Id),
                    linkRealizationsFile);

                // Each realization sourced at this changeset points at a destination object id.
                // That destination must exist, which is asserted, and must be in the batch;
                // otherwise the changeset is reported as a merge source.
                foreach (LinkRealizationRow linkRealization in links)
                {
                    ChangesetRow dst = ChangesetReader.ReadFirst(
                        new FindByChangesetObjectId(linkRealization.DstId),
                        changesetsFile);

                    CmAssert.AssertFalse(ChangesetRow.IsEmpty(ref dst));

                    if (!removedIds.Contains(dst.ChangesetId))
                        throw new CmException(
                            "CANNOT_DELETE_CHANGESET_IS_MERGE_SOURCE", csetId, dst.ChangesetId);
                }

                List<LinkRealizationRow> intervalLinks = LinkRealizationReader.Read(
                    new FindByLinkRealizationDst(cset.Id, intervalLink.Id),
                    linkRealizationsFile);

                // Two-step walk: each interval-link realization with this changeset as destination
                // is used as a source, through its own Id, to find further realizations. The
                // destination changesets of those realizations must also be in the batch.
                foreach (LinkRealizationRow intervalLinkRealization in intervalLinks)
                {
                    // Reuses the links variable after the direct merge-source loop above has
                    // finished with it.
                    links = LinkRealizationReader.Read(
                        new FindByLinkRealizationSrcId(intervalLinkRealization.Id),
                        linkRealizationsFile);

                    foreach (LinkRealizationRow linkRealization in links)
                    {
                        ChangesetRow dst = ChangesetReader.ReadFirst(
                            new FindByChangesetObjectId(linkRealization.DstId),
                            changesetsFile);

                        CmAssert.AssertFalse(ChangesetRow.IsEmpty(ref dst));

                        if (!removedIds.Contains(dst.ChangesetId))
                            throw new CmException(
                                "CANNOT_DELETE_CHANGESET_IS_INTERVAL_MERGE_SOURCE", csetId, dst.ChangesetId);
                    }
                }
            }
        }

        /// <summary>
        /// Filters csGuids down to GUIDs of changesets in the file whose BranchId is not -1,
        /// keeping the caller's order. Null or empty input returns an empty list without reading
        /// the file.
        /// </summary>
        internal static List<Guid> GetExistingCsets(
            uint orgId,
            RepId repId,
            List<Guid> csGuids,
            StorageFiles storageFiles)
        {
            if (csGuids == null || csGuids.Count == 0)
                return new List<Guid>(0);

            List<ChangesetRow> csets = ChangesetReader.Read(
                new FindByChangesetGuids(csGuids),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            Dictionary<Guid, Object> cachedGuids = new Dictionary<Guid, object>();

            for (int i = 0; i < csets.Count; i++)
            {
                ChangesetRow cset = csets[i];

                // Rows with BranchId -1, the case CheckCanDeleteChangesets reports as a shelveset,
                // are not counted as existing.
                if (cset.BranchId == -1)
                    continue;

                cachedGuids.Add(ChangesetRow.GetGuid(ref cset), null);
            }

            List<Guid> ret = new List<Guid>(cachedGuids.Count);

            // Iterating csGuids rather than the rows preserves input order and keeps duplicates.
            // For example, input [a, b, a] with both present returns [a, b, a].
            foreach (Guid guid in csGuids)
            {
                if (!cachedGuids.ContainsKey(guid))
                    continue;

                ret.Add(guid);
            }

            return ret;
        }

        /// <summary>
        /// Returns one entry per requested GUID in the same order, with null where no changeset
        /// matches, so the length always equals csGuids.Count. Unlike GetExistingCsets, rows with
        /// BranchId -1 are included.
        /// </summary>
        internal static List<ChangesetInfo> GetChangesetsByGuids(
            uint orgId,
            RepId repId,
            List<Guid> csGuids,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ChangesetRow> csets = ChangesetReader.Read(
                new FindByChangesetGuids(csGuids),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            List<ChangesetInfo> infos = BuildChangesetInfoList<ChangesetInfo>(
                orgId, repId, csets, storageFiles,
                seidCache, blobIndexCache);

            Dictionary<Guid, ChangesetInfo> cachedInfos =
                new Dictionary<Guid, ChangesetInfo>(infos.Count);

            foreach (ChangesetInfo info in infos)
            {
                cachedInfos.Add(info.GUID, info);
            }

            List<ChangesetInfo> ret = new List<ChangesetInfo>();

            foreach (Guid guid in csGuids)
            {
                if (!cachedInfos.TryGetValue(guid, out ChangesetInfo changeset))
                    changeset = null;

                ret.Add(changeset);
            }

            return ret;
        }

        /// <summary>
        /// Reads the rows whose object Id is in objIds and builds a T for each, in reader order.
        /// Ids that have no row are simply absent.
        /// </summary>
        internal static List<T> GetChangesetsByObjectIds<T>(
            uint orgId,
            RepId repId,
            HashSet<int> objIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache) where T : ChangesetInfo, new()
        {
            List<ChangesetRow> csets = ChangesetReader.Read(
                new FindByChangesetObjectIds(objIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            return BuildChangesetInfoList<T>(
                orgId, repId, csets, storageFiles,
                seidCache, blobIndexCache);
        }

        /// <summary>
        /// Works within one branch only: a row counts as having a child when another row of the
        /// same branch lists its ChangesetId as ParentId. For example, rows 5 (parent 3), 6 (parent
        /// 5) and 7 (parent 5) give the parent set {3, 5} and the result [6, 7].
        /// </summary>
        internal static List<ChangesetRow> GetBranchChangesetsWithoutChildren(
            uint orgId,
            RepId repId,
            int brId,
            StorageFiles storageFiles)
        {
            // Uses GetCompleteBranchChangesets, so rows left out by its filter neither appear in
            // the result nor count as parents.
            List<ChangesetRow> csets = GetCompleteBranchChangesets(
                orgId, repId, brId, storageFiles);

            List<ChangesetRow> result = new List<ChangesetRow>();

            if (csets.Count == 0)
                return result;

            HashSet<int> childrenIds = new HashSet<int>();

            foreach (ChangesetRow cset in csets)
            {
                childrenIds.Add(cset.ParentId);
            }

            for (int i = 0; i < csets.Count; i++)
            {
                ChangesetRow cset = csets[i];

                if (!childrenIds.Contains(cset.ChangesetId))
                {
                    result.Add(cset);
                }
            }

            return result;
        }

        /// <summary>
        /// Differs from GetCompleteBranchChangesets only in the second argument passed to
        /// FindByChangesetBranchId.
        /// </summary>
        internal static List<ChangesetRow> GetAllBranchChangesets(
            uint orgId,
            RepId repId,
            int brId,
            StorageFiles storageFiles)
        {
            return ChangesetReader.Read(
                new FindByChangesetBranchId(brId, false),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
        }

        internal static List<ChangesetRow> GetCompleteBranchChangesets(
            uint orgId,
            RepId repId,
            int brId,
            StorageFiles storageFiles)
        {
            return ChangesetReader.Read(
                    new FindByChangesetBranchId(brId, true),
                    storageFiles.GetRepositoryChangesetsFile(orgId, repId));
        }

        /// <summary>
        /// Returns the GUIDs of every row GetAllBranchChangesets yields, in reader order.
        /// </summary>
        internal static List<Guid> GetBranchChangesetGuids(
            uint orgId,
            RepId repId,
            int branchId,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> csets = GetAllBranchChangesets(
                orgId, repId, branchId, storageFiles);

            if (csets.Count == 0)
                return new List<Guid>(0);

            List<Guid> guids = new List<Guid>(csets.Count);

            for (int i = 0; i < csets.Count; i++)
            {
                ChangesetRow cset = csets[i];
                guids.Add(ChangesetRow.GetGuid(ref cset));
            }

            return guids;
        }

        /// <summary>
        /// Picks the row with the smallest object Id among csets, not the smallest number or the
        /// earliest timestamp. On ties the earlier row stays, because only a strictly smaller Id
        /// replaces it. Empty input returns null.
        /// </summary>
        internal static ReplicatedChangesetInfo GetFirstChangeset(
            uint orgId,
            RepId repId,
            List<ChangesetRow> csets,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            if (csets.Count == 0)
                return null;

            int firsti = 0;

            ChangesetRow firstCset = csets[firsti];

            for (int i = firsti + 1; i < csets.Count; i++)
            {
                if (csets[i].Id < firstCset.Id)
                    firstCset = csets[i];
            }

            SEID owner = seidCache.GetRepositorySeid(
                orgId, repId, firstCset.OwnerId);

            string comment = GetComment(
                orgId, repId, firstCset.Id, storageFiles, blobIndexCache);

            return BuildReplicatedChangesetInfo(
                repId, ref firstCset, owner, comment);
        }

        /// <summary>
        /// Loads every row in the changesets file and converts them all, so comments for the whole
        /// repository are read in one batch.
        /// </summary>
        internal static List<T> GetAllChangesets<T>(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache) where T : ChangesetInfo, new()
        {
            List<ChangesetRow> csets = ChangesetReader.ReadAll(
                    storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            return BuildChangesetInfoList<T>(
                orgId, repId, csets, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Returns -1 when the number has no row.
        /// </summary>
        internal static long GetBranchIdByChangesetId(
            uint orgId,
            RepId repId,
            long csetId,
            StorageFiles storageFiles)
        {
            ChangesetRow cset = ChangesetReader.ReadFirst(
                new FindByChangesetId((int) csetId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref cset))
                return -1;

            return cset.BranchId;
        }

        /// <summary>
        /// Maps changeset number to branch id. Numbers with no row are absent from the result, and
        /// a number matched by several rows keeps the last one.
        /// </summary>
        internal static Dictionary<long, long> GetBranchIdsByChangesetIds(
            uint orgId,
            RepId repId,
            HashSet<long> csetIds,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> csets = ChangesetReader.Read(
                new FindByChangesetIds(csetIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            Dictionary<long, long> result = new Dictionary<long, long>(csets.Count);

            foreach (ChangesetRow cset in csets)
            {
                result[cset.ChangesetId] = cset.BranchId;
            }

            return result;
        }

        /// <summary>
        /// Fills BranchName in place on each info. Branch ids are deduplicated with a linear
        /// List.Contains scan before one batch call to BranchNameResolver.
        /// </summary>
        internal static void SetBranchNamesForChangesets(
            uint orgId,
            RepId repId,
            ICollection<ChangesetExtendedInfo> csets,
            IDataProvider branchNameProvider)
        {
            List<long> ids = new List<long>();

            foreach (ChangesetExtendedInfo cset in csets)
            {
                if (ids.Contains(cset.BranchId))
                    continue;

                ids.Add(cset.BranchId);
            }

            Dictionary<long, string> names = BranchNameResolver.GetFullBranchNamesByBrId(
                orgId, repId, ids, branchNameProvider);

            foreach (ChangesetExtendedInfo info in csets)
            {
                // TryGetValue writes its out argument even on a miss, so an unresolved branch id
                // leaves BranchName null and replaces any earlier value.
                names.TryGetValue(info.BranchId, out info.BranchName);
            }
        }

        /// <summary>
        /// Runs a generic changeset query and returns ChangesetExtendedInfo with branch names. It
        /// builds a find condition from genericCondition, adds the completeness and hidden-branch
        /// conditions, reads the matching rows, then sorts, pages and converts them.
        /// </summary>
        internal static List<ChangesetExtendedInfo> FindCompleteChangesets(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            EnumQueryAttributeType orderByField,
            OrderType orderByType,
            IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // One CommentFinder is shared by every predicate the builder turns into a condition,
            // so comment-based predicates can read comments.
            CommentFinder commentFinder = new CommentFinder(orgId, repId, storageFiles, blobIndexCache);
            IFindCondition<ChangesetRow> condition =
                GenericConditionBuilder<ChangesetRow>.BuildFindCondition(
                    genericCondition,
                    p => { return ChangesetFindConditionBuilder.BuildFromPredicate(
                        orgId, repId, p, commentFinder, storageFiles); });
            IFindCondition<ChangesetRow> notInHiddenBranchCondition = null;
            // Hidden branches are filtered out unless the query itself carries the ignore-hidden
            // condition. The filter is built once here and may be applied twice below.
            if (!ChangesetFindConditionBuilder.ContainsIgnoreHiddenCondition(genericCondition))
            {
                notInHiddenBranchCondition = FindByNotInHiddenBranch.Build(
                    orgId, repId, storageFiles);
            }

            condition = ChangesetFindConditionBuilder.AddCompletedCsetCondition(condition);

            if (notInHiddenBranchCondition != null)
            {
                condition = ChangesetFindConditionBuilder.AddNotInHiddenBranchesCondition(
                    condition, notInHiddenBranchCondition);
            }

            // With a return-parent condition, the filtered condition is wrapped by
            // FindReturnChangesetParent. The completed and hidden-branch conditions are then added
            // again around that wrapper.
            if (ChangesetFindConditionBuilder.ContainsReturnParentCondition(genericCondition))
            {
                condition = ChangesetFindConditionBuilder.AddCompletedCsetCondition(
                    FindReturnChangesetParent.Build(orgId, repId, condition, storageFiles));

                if (notInHiddenBranchCondition != null)
                {
                    condition = ChangesetFindConditionBuilder.AddNotInHiddenBranchesCondition(
                        condition, notInHiddenBranchCondition);
                }
            }

            List<ChangesetRow> csetRows = ChangesetReader.Read(
                condition, 
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
            
            // Sorting happens before paging, so the offset and limit apply to the ordered list.
            Sort(csetRows, orderByField, orderByType);

            // A limit of 0 means no limit, and with both values at 0 the list is used as is. For
            // example, offset 20 with limit 10 keeps sorted rows 20 through 29, while offset 20
            // with limit 0 keeps every row from 20 on.
            if (paginationLimit != 0 || paginationOffset != 0)
            {
                IEnumerable<ChangesetRow> range = csetRows.Skip((int)paginationOffset);

                if (paginationLimit > 0)
                    range = range.Take((int)paginationLimit);

                csetRows = range.ToList<ChangesetRow>();
            }

            List<ChangesetExtendedInfo> infos = BuildChangesetInfoList<ChangesetExtendedInfo>(
                orgId, repId, csetRows, storageFiles, seidCache, blobIndexCache);

            SetBranchNamesForChangesets(orgId, repId, infos, branchNameProvider);

            return infos;
        }

        /// <summary>
        /// Shelve counterpart of FindCompleteChangesets: predicates are built by
        /// ShelveFindConditionBuilder, and no hidden-branch filter or sort is applied. Paging
        /// therefore runs over reader order.
        /// </summary>
        internal static List<ChangesetInfo> FindShelves(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            CommentFinder commentFinder = new CommentFinder(orgId, repId, storageFiles, blobIndexCache);

            IFindCondition<ChangesetRow> condition =
                GenericConditionBuilder<ChangesetRow>.BuildFindCondition(
                    genericCondition,
                    p => { return ShelveFindConditionBuilder.BuildFromPredicate(
                        orgId, repId, p, commentFinder, storageFiles); });
            
            condition = ShelveFindConditionBuilder.AddShelvesCondition(condition);

            List<ChangesetRow> csetRows = ChangesetReader.Read(
                condition, 
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (paginationLimit != 0 || paginationOffset != 0)
            {
                IEnumerable<ChangesetRow> range = csetRows.Skip((int)paginationOffset);

                if (paginationLimit > 0)
                    range = range.Take((int)paginationLimit);

                csetRows = range.ToList<ChangesetRow>();
            }

            // Passes true so parent ids below -1 are kept as they are, instead of being clamped to
            // -1 by BuildChangesetInfoBasedOnType.
            return BuildChangesetInfoList<ChangesetInfo>(
                orgId, repId, csetRows, storageFiles, seidCache, blobIndexCache, true);
        }

        /// <summary>
        /// Returns the object Ids (row Id) of changesets whose branch id satisfies brIdCondition.
        /// FindChangesetObjIdsForChangeset does the same with a predicate on the changeset id.
        /// </summary>
        internal static HashSet<int> FindChangesetObjIdsForBranch(
            uint orgId,
            RepId repId,
            Func<int, bool> brIdCondition,
            StorageFiles storageFiles)
        {
            return FindChangesetObjIdsForCondition(
                orgId, repId, new FindByChangesetBranchIdCondition(brIdCondition), storageFiles);
        }

        internal static HashSet<int> FindChangesetObjIdsForChangeset(
            uint orgId,
            RepId repId,
            Func<int, bool> csetIdCondition,
            StorageFiles storageFiles)
        {
            return FindChangesetObjIdsForCondition(
                orgId, repId, new FindByChangesetIdCondition(csetIdCondition), storageFiles);
        }

        /// <summary>
        /// Collects row.Id, the object id, into a set, so duplicate ids collapse into one.
        /// </summary>
        private static HashSet<int> FindChangesetObjIdsForCondition(
            uint orgId,
            RepId repId,
            IFindCondition<ChangesetRow> condition,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> rows = ChangesetReader.Read(condition, 
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            HashSet<int> result = new HashSet<int>();

            foreach (ChangesetRow row in rows)
            {
                result.Add(row.Id);
            }

            return result;
        }

        /// <summary>
        /// Copies row fields into csetInfo; Id is the object id and ChangesetId is the number.
        /// bIsComplete is true only when State equals Complete. TimeStamp is read as DateTime
        /// ticks, so the resulting DateTime has Kind Unspecified.
        /// </summary>
        private static void FillChangesetInfo(
            RepId repId,
            ref ChangesetRow changeset,
            ChangesetInfo csetInfo,
            SEID owner,
            string comment)
        {
            csetInfo.Id = changeset.Id;
            csetInfo.ParentId = changeset.ParentId;
            csetInfo.RepId = repId;
            csetInfo.ChangesetId = changeset.ChangesetId;
            csetInfo.BranchId = changeset.BranchId;
            csetInfo.RootRevId = changeset.RootRevId;
            csetInfo.bIsComplete = changeset.State ==
                (int) ChangesetRow.ChangesetState.Complete;
            csetInfo.UtcTimeStamp = new DateTime(changeset.TimeStamp);
            csetInfo.GUID = ChangesetRow.GetGuid(ref changeset);
            csetInfo.Owner = owner;
            csetInfo.Comment = comment;
        }

        /// <summary>
        /// Finds the changeset a branch starts from. If SelectOldestChangesetInBranch finds no row,
        /// the row for the branch's own ChangesetId is returned. If the oldest row is changeset 0
        /// it is returned itself; otherwise its parent is read by number, so an oldest row 12 with
        /// ParentId 9 returns changeset 9.
        /// </summary>
        private static ChangesetRow GetBranchParentChangeset(
            uint orgId,
            RepId repId,
            ref BranchRow branch,
            StorageFiles storageFiles)
        {
            ISelectFunction<ChangesetRow> condition = new SelectOldestChangesetInBranch(
                branch.Id);

            IMemoryMappedStorageFile changesetsFile =
                storageFiles.GetRepositoryChangesetsFile(orgId, repId);

            ChangesetRow cset = ChangesetReader.Select(
                condition, changesetsFile);

            if (ChangesetRow.IsEmpty(ref cset))
            {
                return ChangesetReader.ReadFirst(
                    new FindByChangesetId(branch.ChangesetId), changesetsFile);
            }

            if (cset.ChangesetId == 0)
                return cset;

            return ChangesetReader.ReadFirst(
                new FindByChangesetId(cset.ParentId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
        }

        /// <summary>
        /// Default overload, in which parent ids below -1 are clamped to -1.
        /// </summary>
        internal static List<T> BuildChangesetInfoList<T>(
            uint orgId,
            RepId repId,
            List<ChangesetRow> csets,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache) where T : ChangesetInfo, new()
        {

            return BuildChangesetInfoList<T>(
                orgId, repId, csets, 
                storageFiles, seidCache, blobIndexCache, false);
        }
 
        /// <summary>
        /// Converts rows to T in the same order. Comments for all object Ids are fetched in one
        /// call, and comments[i] is paired with csets[i]. This relies on CommentReader.ReadComments
        /// returning one entry per id in input order; owners are resolved per row through
        /// SeidCache.
        /// </summary>
        internal static List<T> BuildChangesetInfoList<T>(
            uint orgId,
            RepId repId,
            List<ChangesetRow> csets,
            StorageFiles storageFiles, 
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            bool bPreserveParentId) where T : ChangesetInfo, new()
        {
            List<int> objectIds = new List<int>();

            for (int i = 0; i < csets.Count; i++)
            {
                objectIds.Add(csets[i].Id);
            }

            List<string> comments = GetComments(orgId, repId, objectIds, storageFiles, blobIndexCache);

            List<T> infos = new List<T>(csets.Count);

            for (int i = 0; i < csets.Count; i++)
            {
                ChangesetRow cset = csets[i];

                // An empty row in csets produces a null entry rather than being skipped.
                infos.Add(BuildChangesetInfoBasedOnType<T>(
                    repId, ref cset,
                    seidCache.GetRepositorySeid(orgId, repId, cset.OwnerId),
                    comments[i], bPreserveParentId));
            }

            return infos;
        }

        /// <summary>
        /// Returns the object Id of changeset number 0 among the rows matched by
        /// FindByCompleteChangesetId, or -1 when there is none.
        /// </summary>
        internal static int GetChangesetZeroObjectId(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            ChangesetRow cset = ChangesetReader.ReadFirst(
                new FindByCompleteChangesetId(0),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref cset))
                return -1;

            return cset.Id;
        }

        /// <summary>
        /// Uses FindByCompleteChangesetId, while ExistsCset below uses FindByChangesetGuid with no
        /// such completeness filter.
        /// </summary>
        internal static bool ExistsCsets(
            uint orgId, RepId repId, int csetId, StorageFiles storageFiles)
        {
            ChangesetRow cset = ChangesetReader.ReadFirst(
                new FindByCompleteChangesetId(csetId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            return !ChangesetRow.IsEmpty(ref cset);
        }

        internal static bool ExistsCset(
            uint orgId, RepId repId, Guid csetGuid, StorageFiles storageFiles)
        {
            ChangesetRow cset = ChangesetReader.ReadFirst(
                new FindByChangesetGuid(csetGuid),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            return !ChangesetRow.IsEmpty(ref cset);
        }

        /// <summary>
        /// Returns null when the number has no row; otherwise the SEID that SeidCache holds for the
        /// row's OwnerId.
        /// </summary>
        internal static SEID GetChangesetOwner(
            uint orgId,
            RepId repId,
            int csetId,
            SeidCache seidCache,
            StorageFiles storageFiles)
        {
            ChangesetRow cset = ChangesetReader.ReadFirst(
                new FindByChangesetId(csetId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref cset))
                return null;

            return seidCache.GetRepositorySeid(orgId, repId, cset.OwnerId);
        }

        /// <summary>
        /// Shared builder, in which an empty row gives null. Unless bPreserveParentId is set,
        /// ParentId values below -1 become -1; for example, -7 becomes -1, while -1 and 0 stay as
        /// they are.
        /// </summary>
        private static T BuildChangesetInfoBasedOnType<T>(
            RepId repId,
            ref ChangesetRow changeset,
            SEID owner,
            string comment,
            bool bPreserveParentId) where T : ChangesetInfo, new()
        {      
            if (ChangesetRow.IsEmpty(ref changeset))
                return null;

            T csetInfo = new T();

            FillChangesetInfo(repId, ref changeset, 
                csetInfo, owner, comment);

            if (!bPreserveParentId && csetInfo.ParentId < -1)
            {
                csetInfo.ParentId = -1;
            }

            return csetInfo;
        }

        private static ChangesetInfo BuildChangesetInfo(
            RepId repId,
            ref ChangesetRow cset,
            SEID owner,
            string comment)
        {
            return BuildChangesetInfoBasedOnType<ChangesetInfo>(
                repId, ref cset, owner, comment, false);
        }

        private static ReplicatedChangesetInfo BuildReplicatedChangesetInfo(
            RepId repId,
            ref ChangesetRow cset,
            SEID owner,
            string comment)
        {
            return BuildChangesetInfoBasedOnType<ReplicatedChangesetInfo>(
                repId, ref cset, owner, comment, false);
        }

        /// <summary>
        /// Single-id wrapper around GetComments that returns element 0 of the batch result.
        /// </summary>
        private static string GetComment(
            uint orgId,
            RepId repId,
            int objId,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            List<int> objectIds = new List<int>();
            objectIds.Add(objId);

            return GetComments(
                orgId, repId, objectIds, storageFiles, blobIndexCache)[0];
        }

        /// <summary>
        /// Comments come from CommentReader through the repository's blob index cache, keyed by
        /// object Id.
        /// </summary>
        private static List<string> GetComments(
            uint orgId,
            RepId repId,
            List<int> objectIds,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            return CommentReader.ReadComments(
                orgId, repId, objectIds,
                blobIndexCache.GetRepositoryCache(orgId, repId), storageFiles);
        }

        /// <summary>
        /// Returns csetInfo's ChangesetId together with every descendant reachable through parent
        /// links among the rows of its branch, as a set of changeset numbers. Children on other
        /// branches are not followed.
        /// </summary>
        internal static ICollection<long> GetMoveCandidates(
            uint orgId,
            RepId repId,
            ChangesetInfo csetInfo,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> csets = ChangesetReader.Read(
                new FindByChangesetBranchId(
                    (int) csetInfo.BranchId,
                    false),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            // The walk starts from the changeset number, because ParentId values refer to numbers.
            int firstParent = (int) csetInfo.ChangesetId;

            Dictionary<int, List<int>> csetsByParent = IndexByParent(csets);

            List<int> dependant = FindDescendants(firstParent, csetsByParent);

            HashSet<long> result = new HashSet<long>();

            foreach (int dep in dependant)
            {
                result.Add(dep);
            }

            return result;
        }

        /// <summary>
        /// Builds a map from ParentId to child numbers, in reader order. For example, rows 6
        /// (parent 5), 7 (parent 5) and 8 (parent 7) give {5: [6, 7], 7: [8]}.
        /// </summary>
        private static Dictionary<int, List<int>> IndexByParent(List<ChangesetRow> csets)
        {
            Dictionary<int, List<int>> csetsByParent = new Dictionary<int, List<int>>();

            foreach (ChangesetRow cset in csets)
            {
                if (!csetsByParent.TryGetValue(cset.ParentId, out var children))
                {
                    children = new List<int>();
                    csetsByParent.Add(cset.ParentId, children);
                }

                children.Add(cset.ChangesetId);
            }

            return csetsByParent;
        }

        /// <summary>
        /// Breadth-first walk in which each dequeued number is recorded and its children are
        /// enqueued. With the map above and start 5 the result is [5, 6, 7, 8], and the start
        /// itself is always the first element.
        /// </summary>
        private static List<int> FindDescendants(int firstParent, Dictionary<int, List<int>> csetsByParent)
        {
            List<int> pending = new List<int>();

            Queue<int> queue = new Queue<int>();

            queue.Enqueue(firstParent);

            while(queue.Count > 0)
            {
                int currentParent = queue.Dequeue();
          
                pending.Add(currentParent);

                if (csetsByParent.TryGetValue(currentParent, out List<int> children))
                {
                    foreach (int child in children)
                    {
                        queue.Enqueue(child);
                    }
                }
            }

            return pending;
        }

        /// <summary>
        /// Sorts in place. OrderType.None leaves the order unchanged, and any type other than Asc
        /// sorts descending. A field other than Id, Date or ChangesetId leaves the list unsorted;
        /// List.Sort is not stable, so rows with equal keys may change their relative order.
        /// </summary>
        private static void Sort(
            List<ChangesetRow> list, EnumQueryAttributeType field, OrderType type)
        {
            if (type == OrderType.None)
                return;

            switch (field)
            {
                case EnumQueryAttributeType.Id:
                    if (type == OrderType.Asc)
                    {
                        list.Sort(new IdAscComparer());
                        break;
                    }

                    list.Sort(new IdDescComparer());
                    break;

                case EnumQueryAttributeType.Date:
                    if (type == OrderType.Asc)
                    {
                        list.Sort(new DateAscComparer());
                        break;
                    }

                    list.Sort(new DateDescComparer());
                    break;

                case EnumQueryAttributeType.ChangesetId:
                    if (type == OrderType.Asc)
                    {
                        list.Sort(new ChangesetIdAscComparer());
                        break;
                    }

                    list.Sort(new ChangesetIdDescComparer());
                    break;
            }
        }

        /// <summary>
        /// Orders by object Id, smallest first; IdDescComparer below reverses the operands.
        /// </summary>
        class IdAscComparer : IComparer<ChangesetRow>
        {
            int IComparer<ChangesetRow>.Compare(ChangesetRow x, ChangesetRow y)
            {
                return x.Id.CompareTo(y.Id);
            }
        }

        class IdDescComparer : IComparer<ChangesetRow>
        {
            int IComparer<ChangesetRow>.Compare(ChangesetRow x, ChangesetRow y)
            {
                return y.Id.CompareTo(x.Id);
            }
        }

        /// <summary>
        /// Orders by TimeStamp ticks, oldest first; DateDescComparer below reverses the operands.
        /// </summary>
        class DateAscComparer : IComparer<ChangesetRow>
        {
            int IComparer<ChangesetRow>.Compare(ChangesetRow x, ChangesetRow y)
            {
                return x.TimeStamp.CompareTo(y.TimeStamp);
            }
        }

        class DateDescComparer : IComparer<ChangesetRow>
        {
            int IComparer<ChangesetRow>.Compare(ChangesetRow x, ChangesetRow y)
            {
                return y.TimeStamp.CompareTo(x.TimeStamp);
            }
        }

        /// <summary>
        /// Orders by changeset number, smallest first; ChangesetIdDescComparer below reverses the
        /// operands.
        /// </summary>
        class ChangesetIdAscComparer : IComparer<ChangesetRow>
        {
            int IComparer<ChangesetRow>.Compare(ChangesetRow x, ChangesetRow y)
            {
                return x.ChangesetId.CompareTo(y.ChangesetId);
            }
        }

        class ChangesetIdDescComparer : IComparer<ChangesetRow>
        {
            int IComparer<ChangesetRow>.Compare(ChangesetRow x, ChangesetRow y)
            {
                return y.ChangesetId.CompareTo(x.ChangesetId);
            }
        }
    }
}
