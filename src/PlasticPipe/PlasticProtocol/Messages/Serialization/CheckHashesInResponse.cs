/*
 * Walks the contents of server response messages and throws a CmException keyed
 * CLIENT_VERSION_TOO_OLD_FOR_HASH_ALGORITHM at the first revision whose hash algorithm is newer
 * than the given limit. Each public overload picks out the parts of one message type that can hold
 * revisions. It passes them to private walkers for tree nodes, annotate ancestor graphs,
 * difference lists, merge results and query results. All of these end in CheckRevisionInfo and
 * CheckHashInfo. A null top-level payload is skipped rather than failing, and the checks only read
 * the message.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class CheckHashesInResponse
    {
        /// <summary>
        /// Like the overloads below, this looks only at the parts of its message that can carry
        /// revision hashes and returns quietly when the payload is null.
        /// </summary>
        internal static void AssertNoUnsupportedHash(
            RevisionInfoResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            CheckRevisionInfo(msg.RevisionInfo, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            RevisionInfoArrayResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.RevisionInfos == null)
                return;

            foreach (RevisionInfo revInfo in msg.RevisionInfos)
                CheckRevisionInfo(revInfo, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            CheckInResultResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.CheckInResult == null)
                return;

            CheckTreeNode(msg.CheckInResult.Tree, newestSupportedHash);
        }

        /// <summary>
        /// Only HistoryRevision entries carry a hash, and it is checked directly rather than
        /// through a RevisionInfo; other history items are skipped.
        /// </summary>
        internal static void AssertNoUnsupportedHash(
            HistoryBaseArrayResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.History == null)
                return;

            foreach (HistoryBase historyBase in msg.History)
            {
                HistoryRevision historyRev = historyBase as HistoryRevision;

                if (historyRev == null)
                    continue;

                CheckHashInfo(historyRev.Hash, newestSupportedHash);
            }
        }

        internal static void AssertNoUnsupportedHash(
            QueryResultResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            CheckQueryResultItem(msg.QueryResult, msg.QueryResultType, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            QueryResultArrayResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.QueryResults == null)
                return;

            // QueryResults and QueryResultTypes are parallel arrays: type i says how to read
            // result i, so the types array needs at least as many entries as the results.
            for (int i = 0; i < msg.QueryResults.Length; ++i)
            {
                CheckQueryResultItem(
                    msg.QueryResults[i],
                    msg.QueryResultTypes[i],
                    newestSupportedHash);
            }
        }

        internal static void AssertNoUnsupportedHash(
            MergeResultResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            CheckMergeResult(msg.MergeResult, newestSupportedHash);
        }

        /// <summary>
        /// The merge-to result wraps an ordinary MergeResult, so once the outer object is present
        /// it shares the merge walker.
        /// </summary>
        internal static void AssertNoUnsupportedHash(
            MergeToResultResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.MergeToResult == null)
                return;

            CheckMergeResult(msg.MergeToResult.MergeResult, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            AnnotateNodeResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            CheckAnnotateNode(msg.Node, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            SerializedTreeNodeResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            CheckTreeNode(msg.TreeNode, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            SerializedSelectorContentResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.SelectorContent == null)
                return;

            CheckTreeNode(msg.SelectorContent.Tree, newestSupportedHash);
        }

        internal static void AssertNoUnsupportedHash(
            DiffResultResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.DiffResult == null)
                return;

            CheckDifferenceList(msg.DiffResult.Diffs, newestSupportedHash);
        }

        /// <summary>
        /// Both the workspace tree and the changed tree are walked, and a null one is skipped on
        /// its own by CheckTreeNode.
        /// </summary>
        internal static void AssertNoUnsupportedHash(
            GetUvcsConnectionMetadataResponseMessage msg,
            HashAlgorithmType newestSupportedHash)
        {
            if (msg.Metadata == null)
                return;

            CheckTreeNode(msg.Metadata.WorkspaceTree, newestSupportedHash);
            CheckTreeNode(msg.Metadata.ChangedTree, newestSupportedHash);
        }

        /// <summary>
        /// Every walker ends here, and a null RevisionInfo counts as having no hash to check.
        /// </summary>
        static void CheckRevisionInfo(RevisionInfo revInfo, HashAlgorithmType newestSupportedHash)
        {
            if (revInfo == null)
                return;

            CheckHashInfo(revInfo.Hash, newestSupportedHash);
        }

        /// <summary>
        /// This relies on HashAlgorithmType values being ordered so that a newer algorithm compares
        /// greater. Any value above newestSupportedHash throws, while an equal or lower one passes.
        /// The first offending revision aborts the whole check.
        /// </summary>
        static void CheckHashInfo(HashInfo hash, HashAlgorithmType newestSupportedHash)
        {
            if (hash.HashAlgorithm > newestSupportedHash)
                throw new CmException("CLIENT_VERSION_TOO_OLD_FOR_HASH_ALGORITHM");
        }

        /// <summary>
        /// The root is checked before the loop, then the tree is walked breadth-first with a queue.
        /// Each node is checked when it turns up among its parent's children, so the root is not
        /// checked a second time. Because the walk is iterative, a deep tree does not grow the call
        /// stack.
        /// </summary>
        static void CheckTreeNode(TreeNode node, HashAlgorithmType newestSupportedHash)
        {
            if (node == null)
                return;

            CheckRevisionInfo(node.RevInfo, newestSupportedHash);

            // A changed workspace node also keeps the revision it replaced, which needs the same
            // check.
            WorkspaceTreeChangedNode changedNode =
                node as WorkspaceTreeChangedNode;

            if (changedNode != null)
                CheckRevisionInfo(changedNode.ReplacedRevInfo, newestSupportedHash);

            // A root with no children ends the walk here without allocating the queue.
            if (!node.HasChildren)
                return;

            Queue<TreeNode> toExploreNodes = new Queue<TreeNode>();
            toExploreNodes.Enqueue(node);

            while (toExploreNodes.Count > 0)
            {
                TreeNode parentNode = toExploreNodes.Dequeue();

                // Only nodes with children are queued, so every node taken from the queue has a
                // Children list to iterate.
                foreach (TreeNode child in parentNode.Children)
                {
                    CheckRevisionInfo(child.RevInfo, newestSupportedHash);

                    WorkspaceTreeChangedNode childChangedNode =
                        child as WorkspaceTreeChangedNode;

                    if (childChangedNode != null)
                        CheckRevisionInfo(childChangedNode.ReplacedRevInfo, newestSupportedHash);

                    if (child.HasChildren)
                        toExploreNodes.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Walks an annotate node and its ancestors breadth-first, remembering revision ids already
        /// seen. A revision reachable by several paths is then checked and expanded only once, and
        /// the walk also ends if ancestor links loop back.
        /// </summary>
        static void CheckAnnotateNode(AnnotateNode node, HashAlgorithmType newestSupportedHash)
        {
            if (node == null)
                return;

            HashSet<long> exploredRevIds = new HashSet<long>();

            CheckRevisionInfo(node.RevInfo, newestSupportedHash);

            // The root's id is marked before exploring, so an ancestor that points back to the
            // root is skipped.
            exploredRevIds.Add(node.RevInfo.Id);

            if (node.Ancestors == null || node.Ancestors.Count == 0)
                return;

            Queue<AnnotateNode> toExploreNodes = new Queue<AnnotateNode>();
            toExploreNodes.Enqueue(node);

            while (toExploreNodes.Count > 0)
            {
                AnnotateNode parentNode = toExploreNodes.Dequeue();

                foreach (AnnotateNode ancestor in parentNode.Ancestors)
                {
                    // HashSet.Add returns false for an id already present, so a repeat is skipped
                    // before its hash is checked or its ancestors queued. For example, if A has
                    // ancestors B and C and both list D, D is checked when reached from B and
                    // skipped when reached from C.
                    if (!exploredRevIds.Add(ancestor.RevInfo.Id))
                        continue;

                    CheckRevisionInfo(ancestor.RevInfo, newestSupportedHash);

                    if (ancestor.Ancestors != null && ancestor.Ancestors.Count > 0)
                        toExploreNodes.Enqueue(ancestor);
                }
            }
        }

        /// <summary>
        /// A difference can name up to three revisions, and each is checked: its own, its base, and
        /// for a move its source revision.
        /// </summary>
        static void CheckDiffElement(Difference d, HashAlgorithmType newestSupportedHash)
        {
            if (d == null)
                return;

            CheckRevisionInfo(d.RevInfo, newestSupportedHash);
            CheckRevisionInfo(d.Base, newestSupportedHash);

            DiffMoved dMove = d as DiffMoved;

            if (dMove != null)
                CheckRevisionInfo(dMove.SrcRevInfo, newestSupportedHash);
        }

        /// <summary>
        /// All difference-list fields of a merge tree result share this walker, and a null list
        /// counts as empty.
        /// </summary>
        static void CheckDifferenceList(IEnumerable<Difference> diffs, HashAlgorithmType newestSupportedHash)
        {
            if (diffs == null)
                return;

            foreach (Difference d in diffs)
                CheckDiffElement(d, newestSupportedHash);
        }

        /// <summary>
        /// Only the conflict tree of a merge result holds revisions that get checked.
        /// </summary>
        static void CheckMergeResult(MergeResult result, HashAlgorithmType newestSupportedHash)
        {
            if (result == null)
                return;

            CheckMergeTreeResult(result.ResultConflicts, newestSupportedHash);
        }

        /// <summary>
        /// Runs the same revision check over every difference list and conflict array of the merge
        /// tree result, then over the two warning lists, whose entries wrap one or two differences
        /// each.
        /// </summary>
        static void CheckMergeTreeResult(MergeTreeResult result, HashAlgorithmType newestSupportedHash)
        {
            if (result == null)
                return;

            CheckDifferenceList(result.AddsToApply, newestSupportedHash);
            CheckDifferenceList(result.MovesToApply, newestSupportedHash);
            CheckDifferenceList(result.DeletesToApply, newestSupportedHash);
            CheckDifferenceList(result.FSProtectionsToApply, newestSupportedHash);
            CheckDifferenceList(result.AddDependencies, newestSupportedHash);
            CheckDifferenceList(result.MoveDependencies, newestSupportedHash);
            CheckDifferenceList(result.DiscardedMovesWarnings, newestSupportedHash);
            CheckDifferenceList(result.DiscardedDeletesWarnings, newestSupportedHash);
            CheckDifferenceList(result.DiscardedAddsWarnings, newestSupportedHash);
            CheckDifferenceList(result.DiscardedChangedsWarnings, newestSupportedHash);
            CheckDifferenceList(result.DiscardedFSProtectionsWarnings, newestSupportedHash);
            CheckDifferenceList(result.DestinationMoves, newestSupportedHash);
            CheckDifferenceList(result.SourceMoves, newestSupportedHash);

            CheckMergeConflictArray(result.FileConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.ReadonlyXlinkConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.WritableXlinkConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.FilesModifiedOnSource, newestSupportedHash);
            CheckMergeConflictArray(result.DivergentMoveConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.CyleMoveConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.LoadedTwiceConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.EvilTwins, newestSupportedHash);
            CheckMergeConflictArray(result.MovedEvilTwins, newestSupportedHash);
            CheckMergeConflictArray(result.AddMoveConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.MoveAddConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.ChangeDeleteConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.MoveDeleteConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.DeleteChangeConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.DeleteMoveConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.MoveSourceDeleteConflicts, newestSupportedHash);
            CheckMergeConflictArray(result.DeleteMoveSourceConflicts, newestSupportedHash);

            // A delete-delete warning holds the deletion from both source and destination, so both
            // differences are checked.
            foreach (DeleteDeleteWarning warn in result.DeleteDeleteWarnings)
            {
                CheckDiffElement(warn.SrcDelete, newestSupportedHash);
                CheckDiffElement(warn.DstDelete, newestSupportedHash);
            }

            foreach (PathInConflictWarning warn in result.PathInConflicWarnings)
            {
                CheckDiffElement(warn.Diff, newestSupportedHash);
            }
        }

        /// <summary>
        /// Each conflict pairs a source and a destination difference, and CheckDiffElement skips
        /// whichever one is null.
        /// </summary>
        static void CheckMergeConflictArray(MergeConflictArray conflicts, HashAlgorithmType newestSupportedHash)
        {
            if (conflicts == null)
                return;

            foreach (MergeConflict e in conflicts)
            {
                CheckDiffElement(e.SrcDiff, newestSupportedHash);
                CheckDiffElement(e.DstDiff, newestSupportedHash);
            }
        }

        /// <summary>
        /// Chooses how to read an untyped query result from its object type. Revision results are
        /// expected as a List of RevisionInfo, and removed and moved realizations as any enumerable
        /// of their info type. Other object types, and results that fail the type test, pass
        /// unchecked.
        /// </summary>
        static void CheckQueryResultItem(
            object result,
            EnumQueryObjectType type,
            HashAlgorithmType newestSupportedHash)
        {
            if (type == EnumQueryObjectType.Revision)
            {
                List<RevisionInfo> revisionInfos = result as List<RevisionInfo>;

                if (revisionInfos == null)
                    return;

                foreach (RevisionInfo revInfo in revisionInfos)
                    CheckRevisionInfo(revInfo, newestSupportedHash);

                return;
            }

            if (type == EnumQueryObjectType.RemovedRealization)
            {
                IEnumerable removedRealizationInfos =
                    result as IEnumerable;

                if (removedRealizationInfos == null)
                    return;

                // foreach casts each element to RemovedRealizationInfo, so the enumerable must
                // hold only that type.
                foreach (RemovedRealizationInfo rInfo in removedRealizationInfos)
                    CheckRevisionInfo(rInfo.DirRev, newestSupportedHash);

                return;
            }

            if (type == EnumQueryObjectType.MoveRealization)
            {
                IEnumerable moveRealizationInfos =
                    result as IEnumerable;

                if (moveRealizationInfos == null)
                    return;

                // A move records both a source and a destination directory revision, and each is
                // checked.
                foreach (MoveRealizationInfo mInfo in moveRealizationInfos)
                {
                    CheckRevisionInfo(mInfo.SrcDirRev, newestSupportedHash);
                    CheckRevisionInfo(mInfo.DstDirRev, newestSupportedHash);
                }

                return;
            }
        }
    }
}
