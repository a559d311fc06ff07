/*
 * Answers branch queries for one repository of an organization by reading branch rows from the
 * repository's storage files and turning them into the objects callers use. Most methods find rows
 * through BranchReader with a find condition. They then read names by offset from the branch names
 * file, comments through CommentReader and the blob index cache, and owners through the seid
 * cache, before building BranchInfo, BranchHead or sync objects. Changeset, label and replication
 * lookups are handed to ChangesetQuery and the matching readers. When an explicit transaction is
 * open on the repository, the id and GUID single lookups and the transactional id list also read
 * the transaction files, so pending branches and moved heads are visible.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using static Codice.CM.Data.BranchNameResolver;
using Codice.CM.Data.Replication;
using Codice.CM.Server;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.Transactions;
using System.Collections.Generic;
using System.Linq;
using System;

namespace DatalayerFs.DataQueries
{
    /// <summary>
    /// Static helpers that keep no state of their own; every call receives the organization,
    /// repository, storage files and caches it reads from.
    /// </summary>
    internal static class BranchQuery
    {
        const char BRANCH_PATH_SEPARATOR = '/';

        /// <summary>
        /// Looks up one branch by numeric id and returns null when no row is found. This includes
        /// rows and head changes pending in transaction trId when that explicit transaction is open
        /// on repId. The name is read from the names file at the row's stored offset, and the
        /// comment is read separately inside BuildBranchInfo.
        /// </summary>
        internal static BranchInfo GetBranchInfoFromId(
            uint orgId,
            RepId repId,
            int id,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            ExplicitTransactions transactions,
            Guid trId)
        {
            BranchRow branch = GetBranch(
                orgId, repId, new FindByBranchId(id), storageFiles,
                transactions, trId);

            if (BranchRow.IsEmpty(ref branch))
                return null;

            string name = NameReader.ReadName(
                branch.NameOffset,
                storageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            return BuildBranchInfo(
                orgId, repId, branch, name,
                storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Same path as GetBranchInfoFromId but matched on the branch GUID, so it also sees a
        /// branch created inside an open explicit transaction.
        /// </summary>
        internal static BranchInfo GetBranchInfoFromGuid(
            uint orgId,
            RepId repId,
            Guid brGuid,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            ExplicitTransactions transactions,
            Guid trId)
        {
            BranchRow branch = GetBranch(
                orgId, repId, new FindByBranchGuid(brGuid), storageFiles,
                transactions, trId);

            if (BranchRow.IsEmpty(ref branch))
                return null;

            string name = NameReader.ReadName(
                branch.NameOffset,
                storageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            return BuildBranchInfo(
                orgId, repId, branch, name,
                storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Finds the first stored branch whose name and parent id both match, and returns null if
        /// none does. The caller's branchName is put in the result instead of being read again.
        /// Pending transaction data is not consulted here.
        /// </summary>
        internal static BranchInfo GetBranchByNameAndParent(
            uint orgId,
            RepId repId,
            string branchName,
            int parentId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            BranchRow branch = BranchRow.Empty;

            LockedStorageFile namesFile =
                storageFiles.GetRepositoryBranchNamesFile(orgId, repId);

            long forcedSize;
            // The reader is handed to the find condition, which uses it to read each candidate's
            // name while the branches file is scanned.
            PlasticBinaryReader reader =
                namesFile.AcquireBinaryReader(out forcedSize);

            try
            {
                branch = BranchReader.ReadFirst(
                    new FindByBranchNameAndParent(
                        branchName, parentId, reader),
                    storageFiles.GetRepositoryBranchesFile(orgId, repId));
            }
            finally
            {
                // Released in finally so the names file reader is given back even when the scan
                // throws; the condition built with it is not used after this point.
                namesFile.ReleaseReader(reader);
            }

            if (BranchRow.IsEmpty(ref branch))
                return null;

            return BuildBranchInfo(
                orgId, repId, branch, branchName,
                storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// A branch counts as empty when no row in the changesets file matches its id under this
        /// condition.
        /// </summary>
        internal static bool IsBranchEmpty(
            uint orgId, RepId repId, int brId, StorageFiles storageFiles)
        {
            return !ChangesetReader.Any(
                new FindByChangesetBranchId(brId, false),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
        }

        /// <summary>
        /// Returns null when the GUID matches no stored branch; otherwise ChangesetQuery picks the
        /// first changeset among the branch's complete changesets.
        /// </summary>
        internal static ReplicatedChangesetInfo GetFirstChangesetOnBranch(
            uint orgId,
            RepId repId,
            Guid brGuid,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            BranchRow branch = BranchReader.ReadFirst(new FindByBranchGuid(
                brGuid),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branch))
                return null;

            return ChangesetQuery.GetFirstChangeset(orgId, repId,
                ChangesetQuery.GetCompleteBranchChangesets(
                    orgId, repId, branch.Id, storageFiles),
                storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Returns an empty list, never null, when the branch is missing, has no complete
        /// changesets or the process is canceled.
        /// </summary>
        internal static List<ChangesetInfo> GetChangesetsOnBranch(
            uint orgId,
            RepId repId,
            int branchId,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            BranchRow branch = BranchReader.ReadFirst(
                new FindByBranchId(branchId),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branch))
                return new List<ChangesetInfo>();

            // Cancellation is checked before and after the changeset scan, so a canceled query
            // skips building info objects; a null cancelableProcess means the query is never
            // canceled.
            if (cancelableProcess != null && cancelableProcess.IsCanceled())
                return new List<ChangesetInfo>();

            List<ChangesetRow> changesets = ChangesetQuery
                .GetCompleteBranchChangesets(
                    orgId, repId, branch.Id, storageFiles);

            if (changesets.Count == 0)
                return new List<ChangesetInfo>();

            if (cancelableProcess != null && cancelableProcess.IsCanceled())
                return new List<ChangesetInfo>();

            return ChangesetQuery.BuildChangesetInfoList<ChangesetInfo>(
                orgId, repId, changesets, storageFiles,
                seidCache, blobIndexCache, true);
        }

        /// <summary>
        /// Unlike GetChangesetsOnBranch, this returns null rather than an empty array when the
        /// branch is missing or has no complete changesets.
        /// </summary>
        internal static ReplicatedChangesetInfo[] GetReplicatedChangesetsOnBranch(
            uint orgId,
            RepId repId,
            Guid brGuid,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            BranchRow branch = BranchReader.ReadFirst(new FindByBranchGuid(
                brGuid),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branch))
                return null;

            List<ChangesetRow> changesets = ChangesetQuery
                .GetCompleteBranchChangesets(orgId, repId, branch.Id, storageFiles);

            if (changesets.Count == 0)
                return null;

            List<ReplicatedChangesetInfo> replicatedCsets = ChangesetQuery
                .BuildChangesetInfoList<ReplicatedChangesetInfo>(
                    orgId, repId, changesets,
                    storageFiles, seidCache, blobIndexCache, true);

            // Sorted by object id before parent GUIDs are filled in; FillParentGuids looks parents
            // up by changeset id, so this order only shapes the returned array.
            replicatedCsets.Sort(new ChangesetObjIdComparer());

            FillParentGuids(orgId, replicatedCsets, changesets,
                repId, storageFiles);

            return replicatedCsets.ToArray();
        }

        /// <summary>
        /// Heads of every stored branch; BuildBranchHeadList leaves out branches whose head is
        /// unset, not complete, or on another branch.
        /// </summary>
        internal static List<BranchHead> GetBranchesHead(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            List<BranchRow> branches = BranchReader.ReadAll(
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            return BuildBranchHeadList(orgId, repId, branches, storageFiles);
        }

        /// <summary>
        /// Same as the overload above but limited to the given GUIDs; a GUID with no row yields no
        /// entry.
        /// </summary>
        internal static List<BranchHead> GetBranchesHead(
            uint orgId,
            RepId repId,
            IList<Guid> branches,
            StorageFiles storageFiles)
        {
            List<BranchRow> rows = BranchReader.Read(
                new FindByBranchGuids(branches),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            return BuildBranchHeadList(orgId, repId, rows, storageFiles);
        }

        /// <summary>
        /// For each requested branch, gives the GUIDs of changesets that are candidates for
        /// replication. Branches with no remaining changesets are left out, so the result can be
        /// shorter than the input, and it follows the order rows are read, not the GUID list.
        /// </summary>
        internal static List<BranchCandidates> GetBranchesCandidates(
            uint orgId,
            RepId repId,
            List<Guid> branches,
            Guid excludedReplicationSource,
            StorageFiles storageFiles)
        {
            List<BranchRow> rows = BranchReader.Read(
                new FindByBranchGuids(branches),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            List<int> brIds = new List<int>(rows.Count);

            foreach (BranchRow row in rows)
                brIds.Add(row.Id);

            List<BranchCandidates> result = new List<BranchCandidates>();

            for (int i = 0; i < rows.Count; i++)
            {
                BranchRow branch = rows[i];
                BranchCandidates candidates = new BranchCandidates();

                candidates.Branch = BranchRow.GetGuid(ref branch);

                // Guid.Empty means no source is excluded, so all the branch's changeset GUIDs are
                // taken without reading replication logs.
                if (excludedReplicationSource == Guid.Empty)
                {
                    candidates.Changesets =
                        ChangesetQuery.GetBranchChangesetGuids(
                            orgId, repId, branch.Id, storageFiles);
                }
                else
                {
                    candidates.Changesets =
                        GetBranchCandidateChangesets(
                            orgId, repId, branch.Id,
                            excludedReplicationSource, storageFiles);
                }

                if (candidates.Changesets.Count == 0)
                    continue;

                result.Add(candidates);
            }

            return result;
        }

        /// <summary>
        /// Builds sync info for the requested branch GUIDs and returns null when the list is null
        /// or empty. The result has one entry per input GUID in input order, with null where no
        /// branch row exists. Names are then passed through BranchNameResolver with the given
        /// provider.
        /// </summary>
        internal static List<ServerSyncBranchInfo> GetSyncBranches(
            uint orgId,
            RepId repId,
            List<Guid> brGuids,
            IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            if (brGuids == null || brGuids.Count == 0)
                return null;

            List<BranchRow> rows = BranchReader.Read(
                new FindByBranchGuids(brGuids),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            // Names and comments come back as lists aligned by index with rows, which is why the
            // loop reads brNames[i] and brComments[i] beside rows[i].
            List<string> brNames = GetBranchNames(
                rows, storageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            List<string> brComments = GetComments(
                orgId, repId, rows, storageFiles, blobIndexCache);

            // Sync info is keyed by GUID so the caller's order can be restored, while names and
            // comments are keyed by row id, which is what info.Id holds when the output list is
            // built.
            Dictionary<Guid, ServerSyncBranchInfo> syncBranches =
                new Dictionary<Guid, ServerSyncBranchInfo>(rows.Count);

            Dictionary<int, string> namesMapper =
                new Dictionary<int, string>(rows.Count);

            Dictionary<int, string> commentsMapper =
                new Dictionary<int, string>(rows.Count);

            for (int i = 0; i < rows.Count; i++)
            {
                BranchRow row = rows[i];
                Guid brGuid = BranchRow.GetGuid(ref row);

                syncBranches.Add(brGuid,
                    BuildServerSyncBranchInfo(
                        orgId, repId, ref row, brGuid, seidCache));

                namesMapper.Add(row.Id, brNames[i]);

                commentsMapper.Add(row.Id, brComments[i]);
            }

            List<ServerSyncBranchInfo> result =
                new List<ServerSyncBranchInfo>();

            // Example: for input GUIDs A, B, C where only A and C have rows, the result is infoA,
            // null, infoC.
            foreach (Guid brGuid in brGuids)
            {
                ServerSyncBranchInfo info;

                if (!syncBranches.TryGetValue(brGuid, out info))
                {
                    result.Add(null);
                    continue;
                }

                // info.Id holds the branch id widened to long by BuildServerSyncBranchInfo, so
                // casting back to int finds the same key.
                info.Name = namesMapper[(int)info.Id];
                info.Comment = commentsMapper[(int)info.Id];

                result.Add(info);
            }

            BranchNameResolver.ResolveBranchNames(
                orgId, repId, result, branchNameProvider);

            return result;
        }

        /// <summary>
        /// Returns the subset of requested ids that exist as rows in the stored branches file; ids
        /// with no row are simply absent from the set.
        /// </summary>
        internal static HashSet<long> GetExistingBranches(
            uint orgId, RepId repId, List<long> brIds, StorageFiles storageFiles)
        {
            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchIds(brIds),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            return branches.Select<BranchRow, long>(b => b.Id).ToHashSet();
        }

        /// <summary>
        /// Reads every branch and keeps those whose name and parent id both equal some requested
        /// BranchName, returning new objects filled from the stored values. Each row is checked
        /// against the whole request list, so the cost grows with branches times requested names.
        /// </summary>
        internal static List<BranchName> GetExistingBranchesNames(
            uint orgId, RepId repId, List<BranchName> names,
            StorageFiles storageFiles)
        {
            List<BranchRow> branches = BranchReader.ReadAll(
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (branches.Count == 0)
                return new List<BranchName>();

            List<string> brNames = GetBranchNames(branches,
                storageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            List<BranchName> result = new List<BranchName>(branches.Count);

            for (int i = 0; i < branches.Count; i++)
            {
                if (!IsBranchNameInRequestedNames(
                    brNames[i], branches[i].ParentId, names))
                    continue;

                BranchName name = new BranchName();
                name.Name = brNames[i];
                name.ParentBranchId = branches[i].ParentId;
                result.Add(name);
            }

            return result;
        }

        /// <summary>
        /// Reads all names in one batch from the rows' offsets; the returned list is aligned by
        /// index with branches, which every caller relies on.
        /// </summary>
        internal static List<string> GetBranchNames(
            List<BranchRow> branches, LockedStorageFile namesFile)
        {
            List<long> nameOffsets = new List<long>(branches.Count);

            foreach (BranchRow branch in branches)
                nameOffsets.Add(branch.NameOffset);

            return NameReader.ReadNamesList(nameOffsets, namesFile);
        }

        /// <summary>
        /// Info for every branch, ordered by parent id and then by id.
        /// </summary>
        internal static List<BranchInfo> GetAllBranches(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<BranchRow> branches = GetAllBranchRows(orgId, repId, storageFiles);

            return BuildBranchInfoList(
                orgId, repId, branches, true,
                storageFiles, seidCache, blobIndexCache);
        }

        internal static List<BranchRow> GetAllBranchRows(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            return BranchReader.ReadAll(
                storageFiles.GetRepositoryBranchesFile(orgId, repId));
        }

        /// <summary>
        /// Only direct children of brId, as info objects ordered by parent and then id; deeper
        /// descendants are not followed.
        /// </summary>
        internal static List<BranchInfo> GetChildBranchInfoList(
            uint orgId,
            RepId repId,
            int brId,
            IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchParentId(brId),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            return BuildBranchInfoList(
                orgId, repId, branches, true,
                storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Returns -1 when no stored branch has the GUID; pending transaction branches are not
        /// looked at.
        /// </summary>
        internal static long GetBranchIdFromGuid(
            uint orgId,
            RepId repId,
            Guid guid,
            StorageFiles storageFiles)
        {
            BranchRow branch = BranchReader.ReadFirst(
                new FindByBranchGuid(guid),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branch))
                return -1;

            return branch.Id;
        }

        /// <summary>
        /// Returns Guid.Empty when no stored branch has the id.
        /// </summary>
        internal static Guid GetBranchGuidFromId(
            uint orgId, RepId repId, int branchId, StorageFiles storageFiles)
        {
            BranchRow branch = BranchReader.ReadFirst(
                new FindByBranchId(branchId),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branch))
                return Guid.Empty;

            return BranchRow.GetGuid(ref branch);
        }

        /// <summary>
        /// Pairs each sync branch with the GUIDs of its changesets, skipping branches that have
        /// none; null or empty input gives null. Branch ids are narrowed to int for the changeset
        /// lookup.
        /// </summary>
        internal static List<NewSyncBranchInfo> GetNewSyncBranchesInfo(
            uint orgId,
            RepId repId,
            List<ServerSyncBranchInfo> branches,
            StorageFiles storageFiles)
        {
            if (branches == null || branches.Count == 0)
                return null;

            List<NewSyncBranchInfo> result =
                new List<NewSyncBranchInfo>(branches.Count);

            foreach (ServerSyncBranchInfo branch in branches)
            {
                List<Guid> changesets =
                    ChangesetQuery.GetBranchChangesetGuids(
                        orgId, repId, (int)branch.Id, storageFiles);

                if (changesets.Count == 0)
                    continue;

                NewSyncBranchInfo info = new NewSyncBranchInfo();
                info.Branch = branch;
                info.Changesets = changesets;
                result.Add(info);
            }

            return result;
        }

        /// <summary>
        /// Info for the branches matching the GUIDs, in the order rows are read and not sorted by
        /// parent.
        /// </summary>
        internal static List<BranchInfo> GetBranchesFromGuids(
            uint orgId,
            RepId repId,
            IList<Guid> brGuids,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchGuids(brGuids),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (branches.Count == 0)
                return new List<BranchInfo>(0);

            return BuildBranchInfoList(orgId, repId, branches, false,
                storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Id-based variant that also returns branches and head changes pending in an open explicit
        /// transaction, through GetBranches.
        /// </summary>
        internal static List<BranchInfo> GetBranchesFromIds(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            ExplicitTransactions transactions,
            Guid trId)
        {
            List<BranchRow> branches = GetBranches(
                orgId,
                repId,
                branchIds,
                storageFiles,
                transactions,
                trId);

            if (branches.Count == 0)
                return new List<BranchInfo>(0);

            return BuildBranchInfoList(
                orgId,
                repId,
                branches,
                false,
                storageFiles,
                seidCache,
                blobIndexCache);
        }

        /// <summary>
        /// Variant that reads only the stored files and can be canceled. cancelableProcess is
        /// called without a null check here, so callers must pass one. Cancellation is checked
        /// once, after the rows are read.
        /// </summary>
        internal static List<BranchInfo> GetBranchesFromIds(
            uint orgId,
            RepId repId,
            ICollection<long> branchIds,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchIds(branchIds),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (cancelableProcess.IsCanceled())
                return new List<BranchInfo>();

            return BuildBranchInfoList(
                orgId, repId, branches, false,
                storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Collects the object ids that belong to a branch: the branch id first, then each
        /// changeset row's Id, then the Id of every label on any of those changesets. Changeset
        /// rows carry both an object Id and a ChangesetId; labels are matched by ChangesetId, but
        /// their own Id is what gets collected.
        /// </summary>
        internal static List<long> GetBranchObjectIds(
            uint orgId,
            RepId repId,
            int branchId,
            StorageFiles storageFiles)
        {
            List<long> objIds = new List<long>();
            objIds.Add(branchId);

            List<ChangesetRow> branchChangesets =
                ChangesetQuery.GetAllBranchChangesets(
                    orgId, repId, branchId, storageFiles);

            List<int> lblChangesetIds =
                new List<int>(branchChangesets.Count);

            foreach (ChangesetRow cset in branchChangesets)
            {
                objIds.Add(cset.Id);
                lblChangesetIds.Add(cset.ChangesetId);
            }

            List<LabelRow> lblRows =
                LabelReader.Read(
                    new FindByLabelChangesetIds(lblChangesetIds),
                    storageFiles.GetRepositoryLabelsFile(orgId, repId));

            foreach (LabelRow lbl in lblRows)
                objIds.Add(lbl.Id);

            return objIds;
        }

        /// <summary>
        /// Runs a generic branch query with optional ordering and paging. Rows pass the built
        /// condition plus the hidden-branch rule, then branches whose head changeset is not
        /// complete are dropped. Ordering by id, date or head changeset date, and paging, happen on
        /// rows before info objects are built. Ordering by name has to wait until names are
        /// resolved, so then sorting and paging run on the final info list.
        /// </summary>
        internal static List<BranchInfo> FindBranches(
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
            // The comment finder lets predicates about comments be checked while the condition is
            // built.
            CommentFinder commentFinder =
                new CommentFinder(orgId, repId, storageFiles, blobIndexCache);

            IFindCondition<BranchRow> findCondition =
                GenericConditionBuilder<BranchRow>.BuildFindCondition(
                    genericCondition,
                    predicate => BranchFindConditionBuilder.BuildFromPredicate(
                        orgId, repId, predicate, commentFinder, storageFiles));

            // When this returns false the method gives an empty list without reading rows;
            // otherwise findCondition is replaced by the combined condition.
            if (!BranchFindConditionBuilder.TryAddHiddenBranchesCondition(
                    orgId, repId, findCondition, genericCondition, storageFiles,
                    out findCondition))
                return new List<BranchInfo>();

            List<BranchRow> branches = BranchReader.Read(findCondition,
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            (List<ChangesetRow> fetchedCsets,bool allCompleted) = GetHeadChangesets(orgId, repId, branches, storageFiles);

            // fetchedCsets holds only complete head changesets. When some head was not found
            // complete, branches pointing at it are removed, so a later sort by head changeset
            // finds every head in its dictionary.
            if (!allCompleted)
                FilterBranchesWithIncompleteHead(branches, fetchedCsets);

            // Any other field, or OrderType.None, leaves the rows in read order here.
            if (orderByField != EnumQueryAttributeType.BranchName)
                SortByBranchRowFields(branches, orderByField, orderByType, fetchedCsets);

            // Paging is on when either value is nonzero, and a zero limit means no upper bound.
            // Example: limit 10 and offset 20 keep rows 21 to 30; limit 0 and offset 5 drop the
            // first five and keep the rest.
            bool paginate = paginationLimit != 0 || paginationOffset != 0;
            if (paginate && (orderByField != EnumQueryAttributeType.BranchName))
            {
                var paginatedRows = branches.Skip((int)paginationOffset);

                if (paginationLimit > 0)
                    paginatedRows = paginatedRows.Take((int)paginationLimit);

                branches = paginatedRows.ToList();
            }

            // Info objects are built only for rows that survived filtering and, for non-name
            // orders, paging, so names and comments are read just for those.
            List<BranchInfo> result = BuildBranchInfoList(orgId, repId, branches, false,
                storageFiles, seidCache, blobIndexCache);

            // The name sort below runs after this call, so it compares names as the resolver
            // leaves them.
            BranchNameResolver.ResolveBranchNames(
                orgId, repId, result, branchNameProvider);

            // For every other order the rows were already sorted and paged, so the info list is
            // returned as built.
            if (orderByField != EnumQueryAttributeType.BranchName)
                return result;

            // With OrderType.None no name sort happens, but paging below still applies.
            if (orderByType == OrderType.Asc)
                result.Sort(new NameAscComparer());
            else if (orderByType == OrderType.Desc)
                result.Sort(new NameDescComparer());

            if (paginate)
            {
                var paginatedResult = result.Skip((int)paginationOffset);
                if (paginationLimit > 0)
                    paginatedResult = paginatedResult.Take((int)paginationLimit);

                result = paginatedResult.ToList();
            }

            return result;
        }

        internal static bool ExistsBranch(uint orgId, RepId repId, int brId, StorageFiles storageFiles)
        {
            BranchRow row = BranchReader.ReadFirst(
                new FindByBranchId(brId),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            return !BranchRow.IsEmpty(ref row);
        }

        /// <summary>
        /// Reads stored rows for the ids, which are narrowed to int and deduplicated through the
        /// set. With an explicit transaction open on repId, ids not found in storage are read from
        /// the transaction files. Every row whose head moved inside the transaction then gets that
        /// new head changeset id.
        /// </summary>
        static List<BranchRow> GetBranches(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            StorageFiles storageFiles,
            ExplicitTransactions transactions,
            Guid trId)
        {
            HashSet<int> pendentIds = new HashSet<int>();

            foreach (long id in branchIds)
                pendentIds.Add((int)id);

            List<BranchRow> branches = BranchReader.Read(new FindByBranchIds(
                pendentIds),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (!transactions.IsExplicitTransactionOnRep(repId, trId))
                return branches;

            // After this loop pendentIds holds only ids missing from the stored file, which are
            // then looked for among the transaction's pending branches.
            foreach (var branch in branches)
                pendentIds.Remove(branch.Id);

            if (pendentIds.Count >= 0)
                branches.AddRange(TransactionReader.ReadBranches(
                    new FindByBranchIds(pendentIds), trId, transactions.Files));

            if (branches.Count == 0)
                return branches;

            // Maps a branch id to its head changeset id inside the transaction.
            Dictionary<int, int> txBranchHeads =
                TransactionReader.GetBranchHeads(trId, transactions.Files);

            if (txBranchHeads.Count == 0)
                return branches;

            for (int i = 0; i < branches.Count; i++)
            {
                BranchRow branch = branches[i];
                int headId;

                if (!txBranchHeads.TryGetValue(branch.Id, out headId))
                    continue;

                branch.ChangesetId = headId;
                // The updated row is stored back into the list.
                branches[i] = branch;
            }

            return branches;
        }

        /// <summary>
        /// Single-row counterpart of GetBranches. Without an open explicit transaction it returns
        /// the stored row unchanged. With one, a missing row is looked up in the transaction files,
        /// and a found row gets its head replaced when the transaction moved it.
        /// </summary>
        static BranchRow GetBranch(
            uint orgId,
            RepId repId,
            IFindCondition<BranchRow> condition,
            StorageFiles storageFiles,
            ExplicitTransactions transactions,
            Guid trId)
        {
            BranchRow branch = BranchReader.ReadFirst(
                condition,
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (!transactions.IsExplicitTransactionOnRep(repId, trId))
                return branch;

            if (BranchRow.IsEmpty(ref branch))
                return TransactionReader.ReadBranch(
                    condition, trId, transactions.Files);

            int newBranchHead;

            if (TransactionReader.TryGetBranchHead(
                branch.Id, trId, transactions.Files, out newBranchHead))
                branch.ChangesetId = newBranchHead;

            return branch;
        }

        /// <summary>
        /// Reads the complete head changesets of the given branches and reports whether every
        /// distinct head id was found complete. Example: heads 10, 10 and 12 give ids {10, 12}; if
        /// only 10 is complete, one row comes back and the flag is false. Empty input yields an
        /// empty list and true.
        /// </summary>
        static (List<ChangesetRow> fetchedCsets, bool allCompleted) GetHeadChangesets(
            uint orgId,
            RepId repId,
            List<BranchRow> branches,
            StorageFiles storageFiles)
        {
            if (branches.Count == 0)
                return (new List<ChangesetRow>(), true);

            HashSet<int> csetIds = new HashSet<int>();
            foreach (BranchRow row in branches)
                csetIds.Add(row.ChangesetId);

            IFindCondition<ChangesetRow> findCondition =
                ChangesetFindConditionBuilder.AddCompletedCsetCondition(
                    new FindByChangesetIds(csetIds));

            List<ChangesetRow> headChangesets = ChangesetReader.Read(findCondition,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            return (headChangesets, csetIds.Count == headChangesets.Count);
        }

        /// <summary>
        /// Removes branches whose head id is not among the given head changesets. It walks from the
        /// end so each RemoveAt leaves the indices still to be visited unchanged.
        /// </summary>
        static void FilterBranchesWithIncompleteHead(
            IList<BranchRow> branches,
            IEnumerable<ChangesetRow> headChangesets)
        {
            HashSet<int> idsHeadChanges = new HashSet<int>();
            foreach (var headCset in headChangesets)
                idsHeadChanges.Add(headCset.ChangesetId);

            for (int i = branches.Count - 1; i >= 0; i--)
            {
                var branch = branches[i];
                if (!idsHeadChanges.Contains(branch.ChangesetId))
                    branches.RemoveAt(i);
            }
        }

        /// <summary>
        /// Linear search that needs both the parent id and an exact, case-sensitive ordinal name
        /// match.
        /// </summary>
        static bool IsBranchNameInRequestedNames(
            string name, int parentId, List<BranchName> requestedNames)
        {
            foreach (BranchName cursor in requestedNames)
            {
                if (cursor.ParentBranchId != parentId)
                    continue;

                if (cursor.Name != name)
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds info objects with names and comments each read in one batch and aligned with
        /// branches by index. When bSortByParent is true the list is ordered by parent id, then id.
        /// </summary>
        static List<BranchInfo> BuildBranchInfoList(
            uint orgId, RepId repId,
            List<BranchRow> branches, bool bSortByParent,
            StorageFiles storageFiles, SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<BranchInfo> result = new List<BranchInfo>();
            List<string> branchNames = GetBranchNames(branches,
                storageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            List<string> comments = GetComments(orgId, repId, branches,
                storageFiles, blobIndexCache);

            for (int i = 0; i < branches.Count; i++)
                result.Add(BuildBranchInfo(
                    orgId, repId, branches[i], branchNames[i],
                    comments[i], seidCache));

            if (bSortByParent)
                result.Sort(new ParentBranchComparer());

            return result;
        }

        /// <summary>
        /// Returns the GUIDs of all the branch's changesets except those whose replication log
        /// points to a source whose GUID is excludedReplicationSource. The loop reads logs[i] for
        /// changesets[i], so it relies on one log per changeset in the same order.
        /// </summary>
        static List<Guid> GetBranchCandidateChangesets(
            uint orgId,
            RepId repId,
            int branchId,
            Guid excludedReplicationSource,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> changesets =
                ChangesetQuery.GetAllBranchChangesets(
                    orgId, repId, branchId, storageFiles);

            List<ReplicationLogRow> logs =
                ReplicationSourceQuery.GetReplicationLogsForChangesets(
                    orgId, repId, changesets, storageFiles);

            Dictionary<int, ReplicationSourceInfo> replSourcesIndexed =
                ReplicationSourceQuery.GetIndexedReplicationSourcesFromLogs(
                    orgId, repId, logs, storageFiles);

            List<Guid> changesetGuids =
                new List<Guid>();

            for (int i = 0; i < changesets.Count; i++)
            {
                ChangesetRow cset = changesets[i];

                ReplicationSourceInfo replSource;

                // A changeset whose log source id is not among the indexed sources, or maps to
                // null, has no known origin and is kept.
                if (!replSourcesIndexed.TryGetValue(
                    logs[i].ReplicationSourceId, out replSource) ||
                    replSource == null)
                {
                    changesetGuids.Add(ChangesetRow.GetGuid(ref cset));
                    continue;
                }

                if (replSource.GUID == excludedReplicationSource)
                    continue;

                changesetGuids.Add(ChangesetRow.GetGuid(ref cset));
            }
            return changesetGuids;
        }

        /// <summary>
        /// Maps each branch to the GUID of its head changeset, with all heads fetched in one read
        /// and indexed by changeset id. A branch is skipped when its head id is -1, when its head
        /// is not in the Complete state, or when the head row belongs to a different branch.
        /// </summary>
        static List<BranchHead> BuildBranchHeadList(
            uint orgId,
            RepId repId,
            List<BranchRow> branches,
            StorageFiles storageFiles)
        {
            if (branches.Count == 0)
                return new List<BranchHead>();

            List<int> csetIds = new List<int>();

            foreach (BranchRow row in branches)
                csetIds.Add(row.ChangesetId);

            Dictionary<int, ChangesetRow> csets =
                FindMappedChangesets(orgId, csetIds, repId, storageFiles);

            List<BranchHead> result = new List<BranchHead>(branches.Count);

            for (int i = 0; i < branches.Count; i++)
            {
                BranchRow branch = branches[i];

                if (branch.ChangesetId == -1)
                    continue;

                ChangesetRow cset = csets[branch.ChangesetId];

                if (cset.State != (byte)ChangesetRow.ChangesetState.Complete)
                    continue;

                if (cset.BranchId != branch.Id)
                    continue;

                BranchHead head = new BranchHead();
                head.Branch = BranchRow.GetGuid(ref branch);
                head.Changeset = ChangesetRow.GetGuid(ref cset);

                result.Add(head);
            }

            return result;
        }

        /// <summary>
        /// Reads a single branch's comment and then delegates; list builders read comments in a
        /// batch through GetComments instead.
        /// </summary>
        static BranchInfo BuildBranchInfo(uint orgId, RepId repId,
            BranchRow branch, string name, StorageFiles storageFiles,
            SeidCache seidCache, BlobIndexCache blobIndexCache)
        {
            string comment = GetComment(orgId, repId, branch.Id,
                storageFiles, blobIndexCache);

            return BuildBranchInfo(
                orgId, repId, branch, name, comment, seidCache);
        }

        /// <summary>
        /// Returns null for an empty row. The stored timestamp is used as ticks for the DateTime,
        /// the owner comes from the seid cache, and IsSmart is set to true on every result.
        /// </summary>
        static BranchInfo BuildBranchInfo(uint orgId, RepId repId,
            BranchRow branch, string name, string comment,
            SeidCache seidCache)
        {
            if (BranchRow.IsEmpty(ref branch))
                return null;

            BranchInfo result = new BranchInfo();
            result.Id = branch.Id;
            result.RepId = repId;
            result.Name = name;
            result.ParentBranch = branch.ParentId;
            result.Changeset = branch.ChangesetId;
            result.Comment = comment;
            result.UtcTimeStamp = new DateTime(branch.Timestamp);
            result.FIdAcl = branch.AclId;
            result.Owner =
                seidCache.GetRepositorySeid(orgId, repId, branch.OwnerId);
            result.GUID = BranchRow.GetGuid(ref branch);
            result.IsSmart = true;
            return result;
        }

        /// <summary>
        /// Sets ParentGUID on each replicated changeset from its parent's row, with all parents
        /// read in one batch keyed by changeset id. Infos with a negative ParentId have no parent
        /// to look up and are skipped.
        /// </summary>
        static void FillParentGuids(
            uint orgId,
            List<ReplicatedChangesetInfo> replicatedCsetInfos,
            List<ChangesetRow> changesets,
            RepId repId,
            StorageFiles storageFiles)
        {
            List<int> csetIds = new List<int>(changesets.Count);

            foreach (ChangesetRow cset in changesets)
                csetIds.Add(cset.ParentId);

            Dictionary<int, ChangesetRow> parentChangesets =
                FindMappedChangesets(orgId, csetIds, repId, storageFiles);

            for (int i = 0; i < replicatedCsetInfos.Count; i++)
            {
                ReplicatedChangesetInfo replicatedCset =
                    replicatedCsetInfos[i];

                if (replicatedCset.ParentId < 0)
                    continue;

                ChangesetRow parentCset =
                    parentChangesets[(int)replicatedCset.ParentId];

                replicatedCset.ParentGUID =
                    ChangesetRow.GetGuid(ref parentCset);
            }
        }

        /// <summary>
        /// Reads comments for a list holding one id and returns its only element.
        /// </summary>
        static string GetComment(uint orgId,
            RepId repId, int objId, StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            List<int> ids = new List<int>(1);
            ids.Add(objId);

            return CommentReader.ReadComments(orgId, repId, ids,
                blobIndexCache.GetRepositoryCache(orgId, repId), storageFiles)[0];
        }

        /// <summary>
        /// Comment list aligned by index with branches, read with each branch id as the object id.
        /// </summary>
        static List<string> GetComments(uint orgId, RepId repId,
            List<BranchRow> branches, StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            List<int> ids = new List<int>(branches.Count);

            foreach (BranchRow branch in branches)
                ids.Add(branch.Id);

            return CommentReader.ReadComments(orgId, repId, ids,
                blobIndexCache.GetRepositoryCache(orgId, repId), storageFiles);
        }

        /// <summary>
        /// Reads the changesets with the given ids and indexes them by ChangesetId. Ids with no row
        /// get no key, so callers look up only ids they expect to exist.
        /// </summary>
        static Dictionary<int, ChangesetRow> FindMappedChangesets(
            uint orgId, List<int> csetIds, RepId repId, StorageFiles storageFiles)
        {
            List<ChangesetRow> csets = ChangesetReader.Read(
                new FindByChangesetIds(csetIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            Dictionary<int, ChangesetRow> result =
                new Dictionary<int, ChangesetRow>(csetIds.Count);

            foreach (ChangesetRow cset in csets)
                result.Add(cset.ChangesetId, cset);

            return result;
        }

        /// <summary>
        /// Fills only id, parent, owner, timestamp and GUID; GetSyncBranches sets name and comment
        /// later from its own lookups.
        /// </summary>
        static ServerSyncBranchInfo BuildServerSyncBranchInfo(
            uint orgId, RepId repId, ref BranchRow branch, Guid brGuid,
            SeidCache seidCache)
        {
            ServerSyncBranchInfo info = new ServerSyncBranchInfo();
            info.Id = (long)branch.Id;
            info.ParentBranch = (long)branch.ParentId;
            info.Owner = seidCache.GetRepositorySeid(
                orgId, repId, branch.OwnerId);
            info.UtcTimeStamp = new DateTime(branch.Timestamp);
            info.GUID = brGuid;
            return info;
        }

        /// <summary>
        /// For BranchLastChangeset, rows are compared by the timestamps of their head changesets.
        /// Every row's head must therefore be in headChangesets, which the filtering step in
        /// FindBranches ensures.
        /// </summary>
        static void SortByBranchRowFields(
            List<BranchRow> list,
            EnumQueryAttributeType field,
            OrderType type,
            IEnumerable<ChangesetRow> headChangesets)
        {
            if (type == OrderType.None)
                return;

            switch (field)
            {
                case EnumQueryAttributeType.Id:
                    // After None has been ruled out, any type other than Asc sorts descending; the
                    // Date and BranchLastChangeset cases follow the same rule.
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

                case EnumQueryAttributeType.BranchLastChangeset:
                    Dictionary<int, ChangesetRow> csetsDict =
                        headChangesets.ToDictionary(cset => cset.ChangesetId);
                    if (type == OrderType.Asc)
                    {
                        list.Sort(new BranchChangesetsAscComparer(csetsDict));
                        break;
                    }

                    list.Sort(new BranchChangesetsDescComparer(csetsDict));
                    break;
            }
        }

        /// <summary>
        /// Orders replicated changesets by object id, ascending.
        /// </summary>
        class ChangesetObjIdComparer : IComparer<ReplicatedChangesetInfo>
        {
            int IComparer<ReplicatedChangesetInfo>.Compare(
                ReplicatedChangesetInfo x, ReplicatedChangesetInfo y)
            {
                return (int)(x.Id - y.Id);
            }
        }

        /// <summary>
        /// Orders infos by parent branch id, with ties broken by branch id; for example parent 1 id
        /// 5 comes before parent 1 id 7, and both come before parent 2 id 3.
        /// </summary>
        class ParentBranchComparer : IComparer<BranchInfo>
        {
            int IComparer<BranchInfo>.Compare(
                BranchInfo x, BranchInfo y)
            {
                int result = (int)(x.ParentBranch - y.ParentBranch);

                if (result == 0)
                    return (int)(x.Id - y.Id);

                return result;
            }
        }

        /// <summary>
        /// The id and date comparers use CompareTo, so equal keys compare as 0, and List.Sort,
        /// which is not stable, may leave such rows in any relative order.
        /// </summary>
        class IdAscComparer : IComparer<BranchRow>
        {
            int IComparer<BranchRow>.Compare(BranchRow x, BranchRow y)
            {
                return x.Id.CompareTo(y.Id);
            }
        }

        class IdDescComparer : IComparer<BranchRow>
        {
            int IComparer<BranchRow>.Compare(BranchRow x, BranchRow y)
            {
                return y.Id.CompareTo(x.Id);
            }
        }

        class DateAscComparer : IComparer<BranchRow>
        {
            int IComparer<BranchRow>.Compare(BranchRow x, BranchRow y)
            {
                return x.Timestamp.CompareTo(y.Timestamp);
            }
        }

        class DateDescComparer : IComparer<BranchRow>
        {
            int IComparer<BranchRow>.Compare(BranchRow x, BranchRow y)
            {
                return y.Timestamp.CompareTo(x.Timestamp);
            }
        }

        /// <summary>
        /// string.CompareTo compares with the current culture, so name order can depend on the
        /// server's culture settings.
        /// </summary>
        class NameAscComparer : IComparer<BranchInfo>
        {
            int IComparer<BranchInfo>.Compare(BranchInfo x, BranchInfo y)
            {
                return x.Name.CompareTo(y.Name);
            }
        }

        class NameDescComparer : IComparer<BranchInfo>
        {
            int IComparer<BranchInfo>.Compare(BranchInfo x, BranchInfo y)
            {
                return y.Name.CompareTo(x.Name);
            }
        }

        /// <summary>
        /// Orders rows by the timestamp of their head changeset, oldest first; the dictionary is
        /// keyed by changeset id and must hold every row's head.
        /// </summary>
        class BranchChangesetsAscComparer : IComparer<BranchRow>
        {
            Dictionary<int, ChangesetRow> headChangesets;

            public BranchChangesetsAscComparer(Dictionary<int, ChangesetRow> headChangesets)
            {
                this.headChangesets = headChangesets;
            }

            int IComparer<BranchRow>.Compare(BranchRow x, BranchRow y)
            {
                var csetx = headChangesets[(x.ChangesetId)];
                var csety = headChangesets[(y.ChangesetId)];
                return csetx.TimeStamp.CompareTo(csety.TimeStamp);
            }
        }

        /// <summary>
        /// Same lookup as the ascending comparer, with the operands swapped so the newest head
        /// comes first.
        /// </summary>
        class BranchChangesetsDescComparer : IComparer<BranchRow>
        {
            Dictionary<int, ChangesetRow> headChangesets;

            public BranchChangesetsDescComparer(Dictionary<int, ChangesetRow> headChangesets)
            {
                this.headChangesets = headChangesets;
            }

            int IComparer<BranchRow>.Compare(BranchRow x, BranchRow y)
            {
                var csetOfX = headChangesets[(x.ChangesetId)];
                var csetOfY = headChangesets[(y.ChangesetId)];
                return csetOfY.TimeStamp.CompareTo(csetOfX.TimeStamp);
            }
        }
    }
}
