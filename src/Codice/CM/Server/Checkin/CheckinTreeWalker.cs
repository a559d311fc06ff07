/*
 * Builds the result tree of a checkin by walking the client's changed tree alongside the server
 * tree, breadth first, one directory at a time. For each directory it matches changed children to
 * server children and decides whether each child keeps its server revision, reuses its loaded
 * revision or gets a new one. Along the way it records new items, revisions, child entries and
 * move realizations in a CheckinTreeResult. New items and revisions draw ids from ReservedIds
 * during the walk. ProcessChanges then passes those ids to FillCheckinIds, maps revisions, hashes
 * each new directory revision from its gathered children and, if asked, collects deleted file item
 * ids. Per-run state lives in instance fields that ProcessChanges overwrites, so runs on one
 * instance must not overlap; mIdsMapper is created once per instance and is not reset between
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server.Merge;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.CM.Server.Checkin
{
    public class CheckinTreeWalker
    {
        /// <summary>
        /// Work item for the main breadth-first walk: a changed directory, its server counterpart
        /// (null for added or copied directories) and the result node being built for it.
        /// </summary>
        class CheckinPendingDirNodes
        {
            internal readonly ChangedNode ChangedNode;
            internal readonly TreeNode ServerNode;
            internal readonly TreeNode ResultNode;

            internal CheckinPendingDirNodes(
                ChangedNode changedNode,
                TreeNode serverNode,
                TreeNode resultNode)
            {
                ChangedNode = changedNode;
                ServerNode = serverNode;
                ResultNode = resultNode;
            }
        }

        /// <summary>
        /// Work item for the scan inside a deleted directory, pairing a changed node with its
        /// matched server node, which may be null.
        /// </summary>
        class DeletedPendingDirNodes
        {
            internal readonly ChangedNode ChangedNode;
            internal readonly TreeNode ServerNode;

            internal DeletedPendingDirNodes(
                ChangedNode changedNode,
                TreeNode serverNode)
            {
                ChangedNode = changedNode;
                ServerNode = serverNode;
            }
        }

        /// <summary>
        /// Hands out ids in increasing order starting at int.MinValue, so every id reserved during
        /// one run forms a contiguous range.
        /// </summary>
        class ReservedIds
        {
            internal long ReserveId()
            {
                return mNextReservedId++;
            }

            /// <summary>
            /// Rebuilds the list of every id handed out so far. Example: after three ReserveId
            /// calls it returns int.MinValue, int.MinValue + 1 and int.MinValue + 2; with no calls
            /// it returns an empty list.
            /// </summary>
            internal List<long> GetReservedIds()
            {
                List<long> result = new List<long>();

                for (long i = int.MinValue; i < mNextReservedId; i++)
                    result.Add(i);

                return result;
            }

            long mNextReservedId = int.MinValue;
        }

        public CheckinTreeWalker(
            RepId repId,
            long branchId,
            long changesetid,
            SEID owner,
            DateTime timestamp)
        {
            mRepId = repId;
            mBranchId = branchId;
            mOwner = owner;
            mChangeset = changesetid;
            mTimestamp = timestamp;

            mTreeProvider = new CheckinTreeProvider(mRepId);
        }

        /// <summary>
        /// Only takes effect if called before ProcessChanges; when it is never set,
        /// GetRepositoryIdProvider falls back to DbRepositoryIdProvider.
        /// </summary>
        public void SetRepositoryIdProvider(IRepositoryIdProvider repIdProvider)
        {
            mRepositoryIdProvider = repIdProvider;
        }

        /// <summary>
        /// Replaces the CheckinTreeProvider built in the constructor. It must be called before
        /// ProcessChanges, because that method builds the content checker from whatever provider is
        /// set at that moment.
        /// </summary>
        public void SetTreeProvider(ITreeProvider treeProvider)
        {
            mTreeProvider = treeProvider;
        }

        public CheckinTreeResult ProcessChanges(
            uint orgId,
            ChangedNode changedTree,
            TreeNode serverTree,
            HashAlgorithmType hashAlgorithmType,
            bool bCalculateDeletedFiles,
            Guid trId)
        {
            // Every per-run structure is rebuilt here, so results from an earlier run do not leak
            // into this one.
            mServerNodeFinder = new TreeNodeFinder(serverTree);
            mChangedContentChecker = new CheckinModifiedContentChecker(mTreeProvider);

            mPendingDirRevsToHash = new Dictionary<RevisionInfo, List<ChildItem>>();
            mMoveRealizations = new Dictionary<long, MoveRealizationInfo>();
            mResult = new CheckinTreeResult();

            ReservedIds reservedIds = new ReservedIds();

            // Forcing -1 on the root makes GetValidItemFSProtection fall back to the server root's
            // protection value instead of a value sent by the client.
            changedTree.CheckinData.ItemFSProtection = -1;

            // The root result node is built before the walk, because WalkTree attaches every other
            // result node beneath it.
            mResult.ResultTree = CreateResultChild(
                orgId, changedTree, serverTree, reservedIds, changedTree, trId);

            List<TreeNode> deletedNodes = new List<TreeNode>();

            WalkTree(orgId, changedTree, serverTree, mResult.ResultTree, reservedIds, deletedNodes, trId);

            // Ids reserved during the walk go to FillCheckinIds together with every result
            // collection that holds them. This must happen before revisions are mapped and
            // directories are hashed, since both of those steps run after it.
            FillCheckinIds.FillReservedIds(
                orgId,
                mRepId,
                mResult.RevisionInfos,
                mResult.ItemInfos,
                mResult.MoveRealizations,
                mResult.ChildrenItems,
                reservedIds.GetReservedIds(),
                GetRepositoryIdProvider());

            // New revisions are mapped only now. CreateResultChild maps just the revisions that
            // already existed, because new ones carry reserved ids until FillReservedIds has run.
            MapNewRevisions(mResult.RevisionInfos, mIdsMapper);

            // At this point every directory revision in mPendingDirRevsToHash should have its
            // child list filled in by WalkTree.
            CheckinDirHashCalculator.CalculateDirectoriesHash(
                mPendingDirRevsToHash, hashAlgorithmType, mIdsMapper);

            if (bCalculateDeletedFiles)
            {
                // An item counts as moved only if a destination directory was recorded for it.
                // Plain deletions also create a MoveRealizationInfo, but their DstDirRev stays
                // null, so they are skipped here and their files still count as deleted.
                HashSet<long> movedItems = new HashSet<long>();
                foreach (KeyValuePair<long, MoveRealizationInfo> mr in mMoveRealizations)
                {
                    if (mr.Value.DstDirRev == null)
                        continue;

                    movedItems.Add(mr.Key);
                }

                mResult.DeletedFiles = WalkDeletedFiles(deletedNodes, movedItems);
            }

            // Source and destination paths are filled in only after the whole walk, once every
            // realization has both of its directory revisions.
            if (mMoveRealizations.Count > 0)
            {
                FillMoveRealizations("/", changedTree);
            }

            mServerNodeFinder.Invalidate();

            return mResult;
        }

        /// <summary>
        /// Maps every new revision once FillReservedIds has run. Revisions that already existed
        /// were mapped earlier, when they were first met.
        /// </summary>
        static void MapNewRevisions(
            List<RevisionInfo> revisionInfos, CheckinIdsMapper idsMapper)
        {
            foreach (RevisionInfo revInfo in revisionInfos)
            {
                idsMapper.MapRevToItem(revInfo);
            }
        }

        IRepositoryIdProvider GetRepositoryIdProvider()
        {
            return mRepositoryIdProvider ?? new DbRepositoryIdProvider();
        }


        /// <summary>
        /// Breadth-first walk over changed directories. Each queued entry is handled fully,
        /// covering moves, changed children and then child entries, before the next entry is
        /// dequeued. Children that are changed directories are enqueued by the ProcessX methods.
        /// The LoadedNodesForMoved cache is shared across the whole walk, so a moved item's server
        /// node found in one directory can be reused in another.
        /// </summary>
        void WalkTree(
            uint orgId,
            ChangedNode changedTree,
            TreeNode serverTree,
            TreeNode resultTree,
            ReservedIds reservedIds,
            List<TreeNode> deletedNodes,
            Guid trId)
        {
            // With no changed children the result tree is just the root built by ProcessChanges,
            // and nothing further is recorded.
            if (!changedTree.HasChildren)
                return;

            LoadedNodesForMoved loadedNodesForMoved = new LoadedNodesForMoved();

            Queue<CheckinPendingDirNodes> pendings = new Queue<CheckinPendingDirNodes>();
            pendings.Enqueue(new CheckinPendingDirNodes(changedTree, serverTree, resultTree));

            while (pendings.Count > 0)
            {
                CheckinPendingDirNodes dirNodes = pendings.Dequeue();

                // Move realizations are recorded before the children are processed, using the
                // result directory's revision as the source or destination directory.
                ProcessMoveRealizations(dirNodes.ChangedNode, dirNodes.ResultNode);

                CheckinServerChildrenMatcher serverChildrenMatcher = CheckinServerChildrenMatcher.Build(
                    dirNodes.ServerNode);

                // This has to run before GetNodeChangedChildren. Each matched changed child is
                // removed from the matcher, so only the server children that the changes did not
                // touch are left over.
                ProcessChangedChildren(
                    orgId, dirNodes, serverChildrenMatcher, pendings, reservedIds, deletedNodes, 
                    changedTree, loadedNodesForMoved, trId);

                // Only directories that got a new revision in this checkin need a child list.
                // Directories that kept their revision are skipped, although their changed
                // subdirectories are still walked because they were already enqueued.
                if (!mPendingDirRevsToHash.ContainsKey(dirNodes.ResultNode.RevInfo))
                    continue;

                // The full child list of the new directory revision is built from the untouched
                // server children here, plus the result children that AddResultChildrenItems adds
                // below.
                List<ChildItem> dirChildrenItems =  ProcessNotChangedChildren(
                    dirNodes.ResultNode, serverChildrenMatcher.GetNodeChangedChildren());

                if (CheckinNameInUseChecker.IsNameInUseCheckNeeded(dirNodes.ChangedNode))
                {
                    CheckinNameInUseChecker.CheckNameInUse(dirNodes.ResultNode, dirChildrenItems);
                }

                AddResultChildrenItems(dirNodes.ResultNode, dirChildrenItems);

                mResult.ChildrenItems.AddRange(dirChildrenItems);

                // Replaces the null placeholder added by CreateNewRevision, so
                // CalculateDirectoriesHash gets the complete child list for this directory.
                mPendingDirRevsToHash[dirNodes.ResultNode.RevInfo] = dirChildrenItems;
            }
        }

        /// <summary>
        /// Builds child entries for server children the checkin left alone. They keep their
        /// existing revisions, which are mapped to their items here.
        /// </summary>
        List<ChildItem> ProcessNotChangedChildren(
            TreeNode resultNode,
            ICollection<TreeNode> notChangedChildren)
        {
            List<ChildItem> childrenItems = new List<ChildItem>();
            foreach (TreeNode child in notChangedChildren)
            {
                mIdsMapper.MapRevToItem(child.RevInfo);
                childrenItems.Add(CreateChildItem(child, resultNode.RevInfo.Id));
            }

            return childrenItems;
        }

        /// <summary>
        /// Dispatches each changed child on its status. Added and Copied children get fresh items
        /// or revisions with no server counterpart. Normal and MovedDst children are paired with a
        /// server node. Deleted and MovedSrc children only remove their server node from the
        /// matcher, so it is not listed as an untouched child. Any other status throws
        /// NotSupportedException.
        /// </summary>
        void ProcessChangedChildren(
            uint orgId,
            CheckinPendingDirNodes dirNodes,
            CheckinServerChildrenMatcher serverChildrenMatcher,
            Queue<CheckinPendingDirNodes> pendings,
            ReservedIds reservedIds,
            List<TreeNode> deletedNodes,
            ChangedNode chgTree,
            LoadedNodesForMoved loadedNodesForMoved,
            Guid trId)
        {
            foreach (ChangedNode chgChild in dirNodes.ChangedNode.Children)
            {
                switch (chgChild.Status)
                {
                case TreeNodeStatus.Added:
                    ProcessNewChildren(orgId, dirNodes.ResultNode, chgChild, pendings, reservedIds, chgTree, trId);
                    break;
                case TreeNodeStatus.Copied:
                    // A copied child replaces whatever server child it matches, so that server
                    // child is removed and does not reappear among the untouched children.
                    serverChildrenMatcher.RemovedChildForChanged(chgChild);
                    ProcessNewChildren(orgId, dirNodes.ResultNode, chgChild, pendings, reservedIds, chgTree, trId);
                    break;
                case TreeNodeStatus.MovedDst:
                    ProcessMovedDst(
                        orgId, dirNodes.ResultNode, chgChild, serverChildrenMatcher, pendings, 
                        reservedIds, chgTree, loadedNodesForMoved, trId);
                    break;
                case TreeNodeStatus.Deleted:
                    TreeNode deletedTreeNode = ProcessDeleted(
                        chgChild, serverChildrenMatcher, loadedNodesForMoved);

                    // Deleted nodes not found on the server are left out; the rest are gathered
                    // for WalkDeletedFiles.
                    if (deletedTreeNode != null)
                        deletedNodes.Add(deletedTreeNode);
                    break;
                case TreeNodeStatus.MovedSrc:
                    ProcessMovedSrc(
                        dirNodes.ChangedNode, chgChild, serverChildrenMatcher, chgTree, mChangeset, loadedNodesForMoved);
                    break;
                case TreeNodeStatus.Normal:
                    ProcessChanged(
                        orgId, dirNodes.ResultNode, chgChild, serverChildrenMatcher, pendings, reservedIds,
                        chgTree, trId);
                    break;
                default:
                    throw new NotSupportedException(string.Format(
                        "Not supported changed type {0}", chgChild.Status));
                }
            }
        }

        /// <summary>
        /// A changed child with Normal status must exist in the server directory. If it does not,
        /// the checkin is aborted with a logged error, because there is no revision to compare it
        /// against.
        /// </summary>
        void ProcessChanged(
            uint orgId,
            TreeNode resultNode,
            ChangedNode chgChild,
            CheckinServerChildrenMatcher serverChildrenMatcher,
            Queue<CheckinPendingDirNodes> pendings,
            ReservedIds reservedIds,
            ChangedNode chgTree,
            Guid trId)
        {
            TreeNode childServerNode = serverChildrenMatcher.GetAndRemoveChildForChanged(chgChild);
            if (childServerNode == null)
            {
                mLog.ErrorFormat(
                    "Error during checkin. The Changed item '{0}' (with itemId: {1}) cannot be found in the server. Parent item '{2}'.",
                    chgChild.Name,
                    chgChild.ItemId,
                    resultNode.Name);
                throw BuildItemNotFoundException(chgChild.Name);
            }

            TreeNode childResultNode = CreateResultChild(
                orgId, chgChild, childServerNode, reservedIds, chgTree, trId);
            resultNode.AddChildWithoutChecks(childResultNode);

            // Files and directories without changed children end here; only directories with
            // changes inside go back on the queue.
            if (!chgChild.HasChildren)
                return;

            pendings.Enqueue(new CheckinPendingDirNodes(chgChild, childServerNode, childResultNode));
        }

        /// <summary>
        /// Removes the deleted child from the matcher and returns its server node, which may be
        /// null. If the deleted directory holds changed children, it is scanned for moved sources
        /// so that a later MovedDst elsewhere can still find their server node.
        /// </summary>
        TreeNode ProcessDeleted(
            ChangedNode chgChild,
            CheckinServerChildrenMatcher serverChildrenMatcher,
            LoadedNodesForMoved loadedNodesForMoved)
        {
            TreeNode childServerNode = serverChildrenMatcher.GetAndRemoveChildForChanged(chgChild);

            if (chgChild.HasChildren)
            {
                ProcessMovedSourcesInside(chgChild, childServerNode, loadedNodesForMoved);
            }

            return childServerNode;
        }

        /// <summary>
        /// Caches the server node of a moved source by item id, so the matching MovedDst can reuse
        /// it. If the node is not in this server directory and no earlier step cached it, the move
        /// source was never loaded and the checkin fails with CHECKIN_NOT_LOADED_ITEM, reporting
        /// the current changeset.
        /// </summary>
        static void ProcessMovedSrc(
            ChangedNode chgNode,
            ChangedNode chgChild,
            CheckinServerChildrenMatcher serverChildrenMatcher,
            ChangedNode chgTree,
            long loadedCset,
            LoadedNodesForMoved loadedNodesForMoved)
        {
            TreeNode movedSrcNode = serverChildrenMatcher.GetAndRemoveChildForChanged(chgChild);

            if (movedSrcNode != null)
            {
                loadedNodesForMoved.SetLoadedNode(chgChild.RevInfo.ItemId, movedSrcNode);
                return;
            }

            if (loadedNodesForMoved.GetLoadedNode(chgChild.RevInfo.ItemId) != null)
                return;

            mLog.ErrorFormat(
                "Source moved item '{0}' (with itemId: {1}) cannot be found in server parent item '{2}'",
                chgChild.Name,
                chgChild.ItemId,
                chgNode.Name);

            throw new CmException(
                "CHECKIN_NOT_LOADED_ITEM",
                PathInChangedTreeResolver.Resolve(chgChild.RevInfo.ItemId, chgTree),
                loadedCset);
        }

        /// <summary>
        /// The destination of a move takes the server node of its source, located by
        /// GetMovedLoadedNode, which can be null. The result child is then built and linked the
        /// same way as for a changed item.
        /// </summary>
        void ProcessMovedDst(
            uint orgId,
            TreeNode resultNode,
            ChangedNode chgChild,
            CheckinServerChildrenMatcher serverChildrenMatcher,
            Queue<CheckinPendingDirNodes> pendings,
            ReservedIds reservedIds,
            ChangedNode chgTree,
            LoadedNodesForMoved loadedNodesForMoved,
            Guid trId)
        {
            TreeNode childServerNode = GetMovedLoadedNode(
                chgChild, serverChildrenMatcher, loadedNodesForMoved);

            TreeNode childResultNode = CreateResultChild(
                orgId, chgChild, childServerNode, reservedIds, chgTree, trId);
            resultNode.AddChildWithoutChecks(childResultNode);

            if (!chgChild.HasChildren)
                return;

            pendings.Enqueue(new CheckinPendingDirNodes(chgChild, childServerNode, childResultNode));
        }

        /// <summary>
        /// Added and copied children have no server node. When a new directory has children, it is
        /// enqueued with a null server node, so everything beneath it is also treated as new.
        /// </summary>
        void ProcessNewChildren(
            uint orgId,
            TreeNode resultNode,
            ChangedNode chgChild,
            Queue<CheckinPendingDirNodes> pendings,
            ReservedIds reservedIds,
            ChangedNode chgTree,
            Guid trId)
        {
            TreeNode childResultNode = CreateResultChild(
                orgId, chgChild, null, reservedIds, chgTree, trId);
            resultNode.AddChildWithoutChecks(childResultNode);

            if (!chgChild.HasChildren)
                return;

            pendings.Enqueue(new CheckinPendingDirNodes(chgChild, null, childResultNode));
        }

        /// <summary>
        /// Breadth-first scan of a deleted subtree. For each moved source found inside it, the scan
        /// records the source directory of the move and caches the source's server node. Other
        /// changed subdirectories are followed with their matched server nodes. The matcher for
        /// each directory is built lazily, only when a child needs it.
        /// </summary>
        void ProcessMovedSourcesInside(
            ChangedNode chgNode,
            TreeNode serverNode,
            LoadedNodesForMoved loadedNodesForMoved)
        {
            if (serverNode == null)
                return;

            Queue<DeletedPendingDirNodes> pendings = new Queue<DeletedPendingDirNodes>();
            pendings.Enqueue(new DeletedPendingDirNodes(chgNode, serverNode));

            while (pendings.Count > 0)
            {
                DeletedPendingDirNodes dirNodes = pendings.Dequeue();

                CheckinServerChildrenMatcher serverChildrenMatcher = null;

                foreach (ChangedNode chgChild in dirNodes.ChangedNode.Children)
                {
                    if (chgChild.MovedSrc)
                    {
                        if (chgChild.RevInfo != null)
                        {
                            // Uses the server directory's revision as the move source when it is
                            // known, and the changed node's own revision when it is not.
                            RevisionInfo dirRevInfo = dirNodes.ServerNode != null
                               ? dirNodes.ServerNode.RevInfo
                               : dirNodes.ChangedNode.RevInfo;
                            ProcessMoveRealization(dirRevInfo, chgChild.RevInfo.ItemId, TreeNodeStatus.MovedSrc);
                        }

                        //Now we need to check that the source moved item is loaded
                        if (chgChild.RevInfo != null && loadedNodesForMoved.GetLoadedNode(chgChild.RevInfo.ItemId) == null)
                        {
                            if (serverChildrenMatcher == null)
                                serverChildrenMatcher = CheckinServerChildrenMatcher.Build(dirNodes.ServerNode);

                            // The matched node may be null. It is still cached, and GetLoadedNode
                            // returns null for it just as it does for an item that was never
                            // cached.
                            loadedNodesForMoved.SetLoadedNode(
                                chgChild.RevInfo.ItemId,
                                serverChildrenMatcher.GetAndRemoveChildForChanged(chgChild));
                        }
                        continue;
                    }

                    if (chgChild.HasChildren)
                    {
                        if (serverChildrenMatcher == null)
                            serverChildrenMatcher = CheckinServerChildrenMatcher.Build(dirNodes.ServerNode);

                        pendings.Enqueue(
                            new DeletedPendingDirNodes(
                                chgChild,
                                serverChildrenMatcher.GetAndRemoveChildForChanged(chgChild)));
                    }
                }
            }
        }

        /// <summary>
        /// Records move and delete realizations for the direct children of one changed directory,
        /// with the result directory's revision as the directory involved. Children with other
        /// statuses are filtered out later by IsStatusForProcessingMoveRealization.
        /// </summary>
        void ProcessMoveRealizations(ChangedNode changedNode, TreeNode resultNode)
        {
            foreach (ChangedNode chgChild in changedNode.Children)
            {
                if (!chgChild.Moved && !chgChild.Deleted)
                    continue;

                // moved items without modification have no revInfo
                if (chgChild.RevInfo == null)
                    continue;

                ProcessMoveRealization(resultNode.RevInfo, chgChild.RevInfo.ItemId, chgChild.Status);
            }
        }

        /// <summary>
        /// Looks up the server node of a moved item in three places, in order: the cache, the
        /// current server directory, and finally the whole server tree by item id. The last lookup
        /// covers a destination reached before its source. When that search succeeds, it also
        /// stores the source path on the item's existing move realization. It returns null if none
        /// of the three finds the node.
        /// </summary>
        TreeNode GetMovedLoadedNode(
            ChangedNode movedChild,
            CheckinServerChildrenMatcher serverChildrenMatcher,
            LoadedNodesForMoved loadedNodesForMoved)
        {
            // we know it has been loaded
            TreeNode movedNode = loadedNodesForMoved.GetLoadedNode(movedChild.RevInfo.ItemId);
            if (movedNode != null)
                return movedNode;

            movedNode = serverChildrenMatcher.GetAndRemoveChildForChanged(movedChild);

            if (movedNode != null)
            {
                loadedNodesForMoved.SetLoadedNode(movedChild.RevInfo.ItemId, movedNode);
                return movedNode;
            }

            // we do not know it (the order of moves can be different)
            string cmPath;
            movedNode = FindServerNode(movedChild.ItemId, out cmPath);
            if (movedNode == null)
                return null;

            MoveRealizationInfo moveInfo;
            if (mMoveRealizations.TryGetValue(movedChild.RevInfo.ItemId, out moveInfo))
                moveInfo.SrcCmPath = cmPath;

            loadedNodesForMoved.SetLoadedNode(movedChild.RevInfo.ItemId, movedNode);
            return movedNode;
        }

        /// <summary>
        /// Builds one result node. The protection value comes first, then the revision chosen by
        /// GetResultRevision. Revisions that already existed are mapped now, while new ones wait
        /// for MapNewRevisions. Xlinked children get a null revision and are wrapped in an
        /// XlinkTreeNode.
        /// </summary>
        TreeNode CreateResultChild(
            uint orgId,
            ChangedNode changedChild,
            TreeNode serverChild,
            ReservedIds reservedIds,
            ChangedNode chgTree,
            Guid trId)
        {
            // keep the value when the node exists in the server
            int resultItemFSProtection = GetValidItemFSProtection(serverChild, changedChild);

            RevisionInfo revInfo = GetResultRevision(
                orgId, serverChild, changedChild, reservedIds, chgTree, trId);

            if (!IsNewRevision(revInfo, mChangeset))
            {
                mIdsMapper.MapRevToItem(revInfo);
            }

            TreeNode childResult = new TreeNode(
                changedChild.Name,
                revInfo,
                resultItemFSProtection);

            if (!changedChild.Xlinked)
                return childResult;

            return new XlinkTreeNode(
                childResult,
                changedChild.Xlink);
        }

        /// <summary>
        /// True only for a revision created in this checkin. Example: a revision in changeset 42
        /// checked against cset 42 gives true, while any other changeset or a null revision gives
        /// false.
        /// </summary>
        static bool IsNewRevision(RevisionInfo rev, long cset)
        {
            return rev != null && rev.Changeset == cset;
        }

        /// <summary>
        /// Adds child entries for the result children attached during ProcessChangedChildren. The
        /// untouched server children were already added by ProcessNotChangedChildren.
        /// </summary>
        static void AddResultChildrenItems(
            TreeNode resultNode,
            List<ChildItem> childrenItems)
        {
            if (resultNode == null || !resultNode.HasChildren)
                return;

            foreach (TreeNode child in resultNode.Children)
            {
                childrenItems.Add(CreateChildItem(child, resultNode.RevInfo.Id));
            }
        }

        /// <summary>
        /// Decides the revision of a result node. Xlinks get null. Added items get a new item and
        /// revision, which are written back into the changed node. Other items that were not copied
        /// must have a server node and a valid loaded revision. Unmodified content, outside
        /// shelves, reuses the loaded revision, whose id must not be -1. Otherwise content equal to
        /// the server's reuses the server revision, and anything else gets a new revision.
        /// </summary>
        RevisionInfo GetResultRevision(
            uint orgId,
            TreeNode serverNode,
            ChangedNode changedNode,
            ReservedIds reservedIds,
            ChangedNode chgTree,
            Guid trId)
        {
            if (changedNode.Xlinked)
                return null;

            if (changedNode.Added)
            {
                changedNode.UpdateRevisionInfo(
                    CreateNewRevision(changedNode, CreateNewItem(changedNode, reservedIds), reservedIds));

                return changedNode.RevInfo;
            }

            // Copied items skip these checks, because ProcessNewChildren always passes them a null
            // server node.
            if (!changedNode.Copied)
            {
                if (serverNode == null)
                    throw new CmException("CHECKIN_NOT_LOADED_ITEM",
                        PathInChangedTreeResolver.Resolve(changedNode.RevInfo.ItemId, chgTree), mChangeset);

                // Changed files
                if (!IsChangedLoadedRevisionValid(serverNode, changedNode))
                    throw new CmException("WRONG_PARENT_IN_CHECKIN",
                        PathInChangedTreeResolver.Resolve(changedNode.RevInfo.ItemId, chgTree), mChangeset);
            }

            if (!CheckinOperationCommon.IsShelveRevision(changedNode) &&
                !mChangedContentChecker.IsContentModified(orgId, changedNode, trId))
            {
                if (changedNode.RevInfo.Id == -1)
                {
                    mLog.ErrorFormat(
                        "{0} node '{1}' - Revision not valid (changeset:{2} itemId:{3} type:{4}).",
                        changedNode.Status,
                        changedNode.Name,
                        changedNode.RevInfo.Changeset,
                        changedNode.RevInfo.ItemId,
                        changedNode.RevInfo.Type);
                    throw new CmException("CI_MISSING_REVISION_DATA");
                }

                return changedNode.RevInfo;
            }

            // For a copied item serverNode is null, so it reaches CreateNewRevision whenever its
            // content counts as modified.
            if (HasSameServerRevisionContent(serverNode, changedNode))
                return serverNode.RevInfo;

            return CreateNewRevision(changedNode, reservedIds);
        }

        /// <summary>
        /// Directories always pass. A file passes when its loaded revision id is unknown (-1) or
        /// equals the server's revision. Example: loaded 120 with server 120 passes, while loaded
        /// 120 with server 135 leads to WRONG_PARENT_IN_CHECKIN.
        /// </summary>
        static bool IsChangedLoadedRevisionValid(TreeNode serverNode, ChangedNode changedNode)
        {
            if (changedNode.IsDirectory())
                return true;

            long chgRevInfoId = CheckinOperationCommon.GetLoadedChangesetRevisionId(changedNode);

            return chgRevInfoId == -1 || chgRevInfoId == serverNode.RevInfo.Id;
        }

        /// <summary>
        /// Files compare by content hash. A directory counts as unchanged only if it was not copied
        /// and has no changed children; with no server node the result is always false.
        /// </summary>
        static bool HasSameServerRevisionContent(TreeNode serverNode, ChangedNode changedNode)
        {
            if (serverNode == null)
                return false;

            if (!changedNode.IsDirectory())
                return changedNode.CheckinData.Hash.Equals(serverNode.RevInfo.Hash);
            
            return !changedNode.Copied && !changedNode.HasChildren;
        }

        /// <summary>
        /// Creates the item record for an added node, using a reserved id, and appends it to the
        /// result's ItemInfos.
        /// </summary>
        long CreateNewItem(
            ChangedNode changedNode,
            ReservedIds reservedIds)
        {
            ItemInfo itemInfo = new ItemInfo();
            itemInfo.Id = reservedIds.ReserveId();
            itemInfo.UtcTimeStamp = mTimestamp;
            itemInfo.Comment = string.Empty;
            itemInfo.Owner = mOwner;
            itemInfo.RepId = mRepId;
            itemInfo.Type = GetItemType(changedNode.CheckinData.Type);

            mResult.ItemInfos.Add(itemInfo);

            return itemInfo.Id;
        }

        /// <summary>
        /// Fills in the fields shared by every new revision and appends it to the result's
        /// RevisionInfos. Callers then set the item, parent and type.
        /// </summary>
        RevisionInfo CreateRevision(
            ChangedNode changedNode,
            ReservedIds reservedIds)
        {
            RevisionInfo revInfo = new RevisionInfo();

            revInfo.Id = GetNewRevisionId(changedNode, reservedIds);
            revInfo.UtcTimeStamp = mTimestamp;
            revInfo.Comment = string.Empty;
            revInfo.Owner = mOwner;
            revInfo.RepId = mRepId;
            revInfo.Changeset = mChangeset;
            revInfo.BranchId = mBranchId;
            revInfo.Hash = changedNode.CheckinData.Hash;
            revInfo.Size = changedNode.CheckinData.Size;

            mResult.RevisionInfos.Add(revInfo);

            return revInfo;
        }

        /// <summary>
        /// New revision of an existing item. Directory revisions are registered with a null child
        /// list, which WalkTree later replaces so the directory can be hashed.
        /// </summary>
        RevisionInfo CreateNewRevision(ChangedNode changedNode, ReservedIds reservedIds)
        {
            RevisionInfo revInfo = CreateRevision(changedNode, reservedIds);

            revInfo.ItemId = changedNode.RevInfo.ItemId;
            revInfo.ParentId = CheckinOperationCommon.GetParentId(changedNode);
            revInfo.Type = changedNode.RevInfo.Type;

            if (revInfo.Type == EnumRevisionType.enDirectory)
                mPendingDirRevsToHash.Add(revInfo, null);

            return revInfo;
        }

        /// <summary>
        /// New revision of a new item. It has no parent revision (ParentId -1), and its type comes
        /// from the checkin data rather than from a loaded revision.
        /// </summary>
        RevisionInfo CreateNewRevision(
            ChangedNode changedNode,
            long itemId,
            ReservedIds reservedIds)
        {
            RevisionInfo revInfo = CreateRevision(changedNode, reservedIds);
            revInfo.ItemId = itemId;
            revInfo.ParentId = -1;
            revInfo.Type = changedNode.CheckinData.Type;

            if (revInfo.Type == EnumRevisionType.enDirectory)
                mPendingDirRevsToHash.Add(revInfo, null);

            return revInfo;
        }

        /// <summary>
        /// An id already present in CheckinData.NewId is reused. Otherwise a non-empty file is
        /// rejected, since it should have arrived with an id, while directories and empty files get
        /// a reserved id, which is stored back so the node keeps it. Example: a 0-byte file gets a
        /// reserved id, but a 10-byte file without NewId throws CI_MISSING_REVISION_DATA.
        /// </summary>
        static long GetNewRevisionId(ChangedNode changedNode, ReservedIds reservedIds)
        {
            // Xlinks do not have any CheckinData and have RevInfo = null
            if (changedNode.CheckinData.NewId != -1)
                return changedNode.CheckinData.NewId;

            if (!changedNode.IsDirectory() && changedNode.CheckinData.Size > 0L)
                throw new CmException("CI_MISSING_REVISION_DATA");

            long revId = reservedIds.ReserveId();
            changedNode.CheckinData.NewId = revId;
            return revId;
        }

        /// <summary>
        /// Keeps exactly one MoveRealizationInfo per item id, filling its source and destination
        /// directories in whichever order the walk reaches them. The same object is stored in both
        /// the lookup map and the result list, so later updates show up in the result.
        /// </summary>
        void ProcessMoveRealization(
            RevisionInfo dirRevInfo,
            long itemId,
            TreeNodeStatus status)
        {
            if (!IsStatusForProcessingMoveRealization(status))
                return;

            MoveRealizationInfo moveRealization;

            if (mMoveRealizations.ContainsKey(itemId))
            {
                moveRealization = mMoveRealizations[itemId];
            }
            else
            {
                moveRealization = new MoveRealizationInfo();
                moveRealization.Id = -1;
                moveRealization.DstDirRev = null;
                mResult.MoveRealizations.Add(moveRealization);
                mMoveRealizations[itemId] = moveRealization;
            }

            if (status == TreeNodeStatus.Deleted
                || status == TreeNodeStatus.MovedSrc)
            {
                moveRealization.SrcDirRev = dirRevInfo;
                moveRealization.ItemId = itemId;
                return;
            }

            if (status == TreeNodeStatus.MovedDst)
            {
                moveRealization.DstDirRev = dirRevInfo;
                moveRealization.ItemId = itemId;
                return;
            }
        }

        static bool IsStatusForProcessingMoveRealization(TreeNodeStatus status)
        {
            /*
             * We do not want to save move realization info for not moved
             * items (added, changed, copied, copiedshelve).
             */
            return status == TreeNodeStatus.Deleted ||
                status == TreeNodeStatus.MovedSrc ||
                status == TreeNodeStatus.MovedDst;
        }

        /// <summary>
        /// Only updates realizations that already exist. Items with no recorded move or delete are
        /// ignored.
        /// </summary>
        void ProcessMoveRealizationPath(long itemId, string cmpath, bool bIsSrc)
        {
            MoveRealizationInfo moveRealization;
            if (!mMoveRealizations.TryGetValue(itemId, out moveRealization))
                return;

            if (bIsSrc)
                moveRealization.SrcCmPath = cmpath;
            else
                moveRealization.DstCmPath = cmpath;
        }

        /// <summary>
        /// The client's value wins unless it is -1; then the server's value is used, and -1 if
        /// there is no server node. Example: client 5 gives 5; client -1 with server 3 gives 3;
        /// client -1 with no server node gives -1.
        /// </summary>
        static int GetValidItemFSProtection(TreeNode serverNode, ChangedNode changedNode)
        {
            int iFileProt = (changedNode != null && changedNode.CheckinData != null)
                ? changedNode.CheckinData.ItemFSProtection
                : -1;

            if (iFileProt != -1)
                return iFileProt;

            if (serverNode != null)
                return serverNode.ItemFSProtection;

            return -1;
        }

        /// <summary>
        /// Text and binary file revisions both map to a file item. Any revision type not listed
        /// throws.
        /// </summary>
        static EnumItemType GetItemType(EnumRevisionType type)
        {
            switch (type)
            {
                case EnumRevisionType.enSymLink:
                    return EnumItemType.enSymLink;
                case EnumRevisionType.enTextFile:
                case EnumRevisionType.enBinaryFile:
                    return EnumItemType.enFile;
                case EnumRevisionType.enDirectory:
                    return EnumItemType.enDirectory;
            };
            throw new Exception(@"GetItemType called with type unknown");
        }

        /// <summary>
        /// Joins a directory path and a child name with exactly one separator. Example: "/" with
        /// "src" gives "/src", and "/src" with "a.cs" gives "/src/a.cs". A null path stays null.
        /// </summary>
        static string CalcChildPath(string path, string childName)
        {
            if (path == null)
                return null;

            if (path.EndsWith('/'.ToString()))
                return path + childName;
            return $@"{path}/{childName}";
        }

        /// <summary>
        /// Depth-first pass over the changed tree, starting from "/", that stores the source path
        /// of deleted or moved-away items and the destination path of moved-in items. It only
        /// descends into children that have a revision.
        /// </summary>
        void FillMoveRealizations(string cmpath, ChangedNode node)
        {
            if (mMoveRealizations.Count == 0 || !node.HasChildren)
                return;

            foreach (ChangedNode child in node.Children)
            {
                string childCmPath = CalcChildPath(cmpath, child.Name);
                if (child.RevInfo != null)
                {
                    if (child.Deleted || child.MovedSrc)
                        ProcessMoveRealizationPath(child.RevInfo.ItemId, childCmPath, true);

                    if (child.MovedDst)
                        ProcessMoveRealizationPath(child.RevInfo.ItemId, childCmPath, false);

                    FillMoveRealizations(childCmPath, child);
                }
            }
        }

        /// <summary>
        /// Builds the error thrown when a changed item has no server counterpart. The message names
        /// the item and tells the user how to recover their workspace.
        /// </summary>
        static Exception BuildItemNotFoundException(string itemName)
        {
            return new NotSupportedException(string.Format(
                "Can't find '{0}' in the server. " +
                "The checkin must be cancelled. This only happens if your workspace is corrupt. " +
                "This is what you can do to fix it: backup your changed files, undo your workspace changes, " +
                "then run an update, and finally reapply the changes manually and retry the checkin operation. " +
                "If it still fails, please contact support@vcs-support.example", itemName));
        }

        /// <summary>
        /// Xlinks become ChildXlink entries, and every other node needs a valid revision id, with
        /// -1 throwing. Because of this, new revisions must already carry ids when directory child
        /// lists are built.
        /// </summary>
        static ChildItem CreateChildItem(TreeNode node, long dirRevId)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                return new ChildXlink(
                    XlinkTreeNode.GetXlink(node), dirRevId, node.ItemFSProtection);
            }

            if (node.RevInfo.Id == -1)
                throw new CmException("CI_MISSING_REVISION_DATA");

            return CreateChildItem(
                node.Name, dirRevId, node.ItemFSProtection, node.RevInfo.Id, node.IsDirectory());
        }

        /// <summary>
        /// Gathers the item ids of files removed by the checkin. A deleted file adds its own id. A
        /// deleted directory is walked breadth first, skipping nodes without a revision and moved
        /// items, whose whole subtree is left out because it is never enqueued. Example: deleting
        /// /a with a.txt and a moved b.txt yields a.txt's item only.
        /// </summary>
        static HashSet<long> WalkDeletedFiles(
            List<TreeNode> deletedNodes, HashSet<long> movedItems)
        {
            HashSet<long> deletedFiles = new HashSet<long>();

            Queue<TreeNode> queue = new Queue<TreeNode>();

            foreach (TreeNode chgTree in deletedNodes)
            {
                if (IsFile(chgTree))
                {
                    deletedFiles.Add(chgTree.RevInfo.ItemId);
                    continue;
                }

                if (!chgTree.HasChildren)
                    continue;

                queue.Enqueue(chgTree);

                while (queue.Count > 0)
                {
                    TreeNode dirNode = queue.Dequeue();
                    foreach (TreeNode child in dirNode.Children)
                    {
                        if (child.RevInfo == null)
                            continue;

                        if (movedItems.Contains(child.RevInfo.ItemId))
                            continue;

                        if (IsFile(child))
                        {
                            deletedFiles.Add(child.RevInfo.ItemId);
                            continue;
                        }

                        if (child.HasChildren)
                            queue.Enqueue(child);
                    }
                }
            }

            return deletedFiles;
        }

        /// <summary>
        /// Anything with a revision that is not a directory counts as a file, symlinks included.
        /// </summary>
        static bool IsFile(TreeNode node)
        {
            return node.RevInfo != null && node.RevInfo.Type != EnumRevisionType.enDirectory;
        }

        static ChildItem CreateChildItem(
            string name, long dirRevId, int itemFsProt, long childRevId, bool bIsDir)
        {
            ChildItem childItem = new ChildItem();
            childItem.Name = name;
            childItem.DirectoryRevisionId = dirRevId;
            childItem.ItemFSProtection = itemFsProt;
            childItem.FileRevisionId = childRevId;
            childItem.IsDirectory = bIsDir;
            return childItem;
        }

        /// <summary>
        /// Finds a server node by item id in two steps, first the item's path and then the node at
        /// that path. The path is returned even when no node is found.
        /// </summary>
        TreeNode FindServerNode(object itemId, out string cmPath)
        {
            cmPath = mServerNodeFinder.GetItemPath(itemId);

            if (cmPath == null)
                return null;

            return mServerNodeFinder.GetNodeForPath(cmPath);
        }
        /// <summary>
        /// Default provider, which fetches repository object ids through the data query layer.
        /// </summary>
        class DbRepositoryIdProvider : IRepositoryIdProvider
        {
            List<long> IRepositoryIdProvider.GetNextRepositoryObjectIds(
                uint orgId, RepId repId, int count)
            {
                return DataQueryFactory.Get()
                    .GetNextRepositoryObjectIds(orgId, repId, count);
            }
        }

        /// <summary>
        /// Server nodes of moved items keyed by item id, shared across one walk so a move source
        /// found in one directory can be reused at its destination. Stored nulls read back the same
        /// as missing entries.
        /// </summary>
        class LoadedNodesForMoved
        {
            internal void SetLoadedNode(long itemId, TreeNode node)
            {
                mCache[itemId] = node;
            }

            internal TreeNode GetLoadedNode(long itemId)
            {
                TreeNode loadedNode;

                if (!mCache.TryGetValue(itemId, out loadedNode))
                    return null;

                return loadedNode;
            }

            Dictionary<long, TreeNode> mCache = new Dictionary<long, TreeNode>();
        }

        static readonly ILog mLog = LogManager.GetLogger("Checkin");

        /// <summary>
        /// Created once per walker instance and never reset, so its mappings build up across
        /// ProcessChanges calls on the same instance.
        /// </summary>
        CheckinIdsMapper mIdsMapper = new CheckinIdsMapper();

        RepId mRepId;
        long mBranchId;
        SEID mOwner;
        long mChangeset;
        DateTime mTimestamp;

        CheckinTreeResult mResult;
        /// <summary>
        /// New directory revisions of this run. Each value stays null until WalkTree builds that
        /// directory's child list.
        /// </summary>
        Dictionary<RevisionInfo, List<ChildItem>> mPendingDirRevsToHash;
        /// <summary>
        /// Move realizations of this run keyed by item id. The same objects also sit in
        /// mResult.MoveRealizations.
        /// </summary>
        Dictionary<long, MoveRealizationInfo> mMoveRealizations;

        IRepositoryIdProvider mRepositoryIdProvider;
        ITreeProvider mTreeProvider;
        TreeNodeFinder mServerNodeFinder;
        CheckinModifiedContentChecker mChangedContentChecker;
    }
}
