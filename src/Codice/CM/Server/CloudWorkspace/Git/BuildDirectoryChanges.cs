/*
 * Rebuilds directory-level changes from per-file changes in a changed tree. A candidate directory
 * whose children were mostly moved into one added directory becomes a directory move, and one
 * whose children are mostly deleted is marked deleted, with its subtree pruned. FromChildren
 * drains a queue of candidates and puts a directory back in the queue while a subdirectory below
 * it is still a candidate, so deeper directories settle first. A non-deleted directory that
 * becomes a move or a delete adds its parent to the candidates, which lets the change climb the
 * tree, and the candidate set and parents cache are changed in place throughout.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class BuildDirectoryChanges
    {
        /// <summary>
        /// A directory leaves candidateDirs only once TryProcessDir reports it settled, which is
        /// how HasCandidateDir tells that a subdirectory is still pending; an unsettled directory
        /// goes to the back of the queue and is tried again later.
        /// </summary>
        internal static void FromChildren(
            HashSet<ChangedNode> candidateDirs,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            Queue<ChangedNode> pendingDirs = new Queue<ChangedNode>(candidateDirs);

            while (pendingDirs.Count > 0)
            {
                ChangedNode dir = pendingDirs.Dequeue();
                if (TryProcessDir(dir, candidateDirs, pendingDirs, parentsCache))
                    candidateDirs.Remove(dir);
                else
                    pendingDirs.Enqueue(dir);
            }
        }

        /// <summary>
        /// Returns true when the directory is settled, whether or not anything changed, and false
        /// only when a subdirectory below it is still a candidate; a node with no parent in the
        /// cache is settled untouched.
        /// </summary>
        static bool TryProcessDir(
            ChangedNode dir,
            HashSet<ChangedNode> candidateDirs,
            Queue<ChangedNode> pendingDirs,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            if (!parentsCache.TryGetParent(dir, out _))
                return true;

            if (!dir.Deleted)
                return TryProcessNonDeletedDir(
                    dir, candidateDirs, pendingDirs, parentsCache);

            return TryProcessDeletedDir(
                dir, candidateDirs, pendingDirs, parentsCache);
        }

        /// <summary>
        /// Handles a directory already marked deleted: moved-src children are gathered apart and
        /// every other child counts as deleted, including children that are not ChangedNode; only
        /// when at least one moved-src child exists does it try to turn the delete into a move.
        /// </summary>
        static bool TryProcessDeletedDir(
            ChangedNode dir,
            HashSet<ChangedNode> candidateDirs,
            Queue<ChangedNode> pendingDirs,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            List<TreeNode> deletedChildren = new List<TreeNode>();
            List<ChangedNode> movedChildren = null;

            foreach (TreeNode child in dir.Children)
            {
                if (child is not ChangedNode changedChild)
                {
                    deletedChildren.Add(child);
                    continue;
                }

                // A subtree that still holds a candidate stops the scan with false, so this
                // directory is retried after that subtree settles.
                if (changedChild.HasChildren &&
                    HasCandidateDir(changedChild, candidateDirs))
                    return false;

                if (changedChild.MovedSrc)
                {
                    (movedChildren ??= new List<ChangedNode>()).Add(changedChild);
                    continue;
                }

                deletedChildren.Add(changedChild);
            }

            if (movedChildren == null)
                return true;

            TryMoveDirectory(dir, deletedChildren, movedChildren, parentsCache);

            return true;
        }

        /// <summary>
        /// Considers a change only when every child is a ChangedNode that is deleted or moved-src;
        /// any other child returns true and leaves the directory as it is, and a child's subtree
        /// that still holds a candidate returns false so the directory is retried. The move is
        /// tried before the delete check.
        /// </summary>
        static bool TryProcessNonDeletedDir(
            ChangedNode dir,
            HashSet<ChangedNode> candidateDirs,
            Queue<ChangedNode> pendingDirs,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            List<ChangedNode> deletedChildren = null;
            List<ChangedNode> movedChildren = null;

            foreach (TreeNode child in dir.Children)
            {
                if (child is not ChangedNode changedChild)
                    return true;

                if (changedChild.HasChildren &&
                    HasCandidateDir(changedChild, candidateDirs))
                    return false;

                if (changedChild.Deleted)
                {
                    (deletedChildren ??= new List<ChangedNode>()).Add(changedChild);
                    continue;
                }

                if (changedChild.MovedSrc)
                {
                    (movedChildren ??= new List<ChangedNode>()).Add(changedChild);
                    continue;
                }

                return true;
            }

            // TryMoveDirectory returns false when the ratios do not match,
            // in that case we continue the method and consider the dir as deleted
            if (movedChildren != null &&
                TryMoveDirectory(dir, deletedChildren, movedChildren, parentsCache))
            {
                QueueParent(dir, candidateDirs, pendingDirs, parentsCache);
                return true;
            }

            // E.g. 10 children with 8 deleted and 2 moved-src: 200 < 500 rules out the move, then
            // 800 >= 800 marks the directory deleted; with 7 deleted and 3 moved it is left alone.
            // A directory with no children has deletedChildren null and is left alone too.
            if (!IsDirectoryDeleted(dir, deletedChildren))
                return true;

            ApplyDeleteToDir(dir);

            QueueParent(dir, candidateDirs, pendingDirs, parentsCache);
            return true;
        }

        /// <summary>
        /// Prunes the subtree breadth first: unchanged nodes and childless changed nodes are
        /// removed, moved-src nodes are kept and not descended into, and changed nodes with
        /// children are queued and pushed on a stack with their parent. Children are walked from
        /// the last index down so RemoveChildAt does not shift indexes still to be visited.
        /// </summary>
        static void ApplyDeleteToDir(ChangedNode dir)
        {
            // When moving we leave "moved-src" nodes in the repo.
            // This causes that we cannot delete all the contents from a folder, like a
            // real client would.
            // So the method only removes child nodes that are not "moved-src"

            // Change the status of directories that we had concluded to delete that have
            // "moved-src" children.

            dir.Status = TreeNodeStatus.Deleted;
            dir.CheckedOut = false;
            dir.CheckinData = null;

            if (!dir.HasChildren)
                return;

            Queue<ChangedNode> dirsToProcess = new Queue<ChangedNode>();
            Stack<NodeWithParent<ChangedNode>> directoriesStack =
                new Stack<NodeWithParent<ChangedNode>>();

            dirsToProcess.Enqueue(dir);
            while (dirsToProcess.Count > 0)
            {
                ChangedNode currentDir = dirsToProcess.Dequeue();
                for (int i = currentDir.ChildrenCount - 1; i >= 0; i--)
                {
                    // Cast to ChangedNode to call
                    // needed methods
                    if (currentDir.GetChild(i) is not ChangedNode childDir)
                    {
                        currentDir.RemoveChildAt(i);
                        continue;
                    }

                    if (childDir.MovedSrc)
                        continue;

                    if (!childDir.HasChildren)
                    {
                        currentDir.RemoveChildAt(i);
                        continue;
                    }

                    dirsToProcess.Enqueue(childDir);
                    directoriesStack.Push(new NodeWithParent<ChangedNode>(childDir, currentDir));
                }
            }

            // Deeper directories were pushed later, so they pop before their ancestors; a
            // directory emptied by pruning is removed before its parent is checked. E.g. dir/a/b
            // where b holds only a moved-src node and a holds b and a file: the file goes, b is
            // marked deleted, and a, still holding b, is marked deleted too.
            while (directoriesStack.Count > 0)
            {
                NodeWithParent<ChangedNode> dirAndParent = directoriesStack.Pop();
                if (!dirAndParent.Node.HasChildren)
                {
                    dirAndParent.Parent.RemoveChildByReference(dirAndParent.Node);
                    continue;
                }

                SetDeletedStatus(dirAndParent.Node);
            }
        }

        static void SetDeletedStatus(ChangedNode node)
        {
            node.Status = TreeNodeStatus.Deleted;
            node.CheckedOut = false;
            node.CheckinData = null;
        }

        /// <summary>
        /// Adds the parent to the candidates so it is judged again now that this directory changed;
        /// a node with no parent in the cache ends the climb.
        /// </summary>
        static void QueueParent(
            ChangedNode dir,
            HashSet<ChangedNode> candidateDirs,
            Queue<ChangedNode> pendingDirs,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            if (!parentsCache.TryGetParent(dir, out ChangedNode parentNode))
                return;

            if (!candidateDirs.Add(parentNode))
                return;

            // We only queue the parent node when we have successfully added it to the candidate node,
            // otherwise it could lead to an infinite loop
            pendingDirs.Enqueue(parentNode);
        }

        /// <summary>
        /// Integer products keep the 80% test free of rounding, e.g. 5 children with 4 deleted
        /// gives 400 &gt;= 400; a null list means no child is deleted.
        /// </summary>
        static bool IsDirectoryDeleted(ChangedNode dir, List<ChangedNode> deletedChildren)
        {
            if (deletedChildren == null)
                return false;

            // 20% of tolerance
            return deletedChildren.Count * 100 >= dir.ChildrenCount * 80;
        }

        /// <summary>
        /// Needs at least half the children to be moved-src, and the destination holding most of
        /// them to be an added directory. If that destination holds under 80% of the children,
        /// deleted children added again there with the same name and type are counted as well and
        /// the total must reach 90%. E.g. 10 children, 6 moved to one destination and 3 deleted but
        /// added again there: 600 &lt; 800, then 900 &gt;= 900, so the move is applied.
        /// </summary>
        static bool TryMoveDirectory(
            ChangedNode dir,
            IReadOnlyList<TreeNode> deletedChildren,
            List<ChangedNode> movedChildren,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            int totalChildren = dir.ChildrenCount;

            // Only part of the children were moved, so this dir is not being
            // moved on its own
            if (movedChildren.Count * 100 < totalChildren * 50)
                return false;

            MoveDestination destination = GetDestinationWithMostMovedChildren(
                movedChildren,
                parentsCache);

            if (destination.Dir == null || !destination.Dir.Added)
                return false;

            if (destination.MovedChildren * 100 < totalChildren * 80)
            {
                int deletedAddedAgain = destination.MovedChildren + CountDeletedAddedAgainAtDestination(
                    deletedChildren,
                    destination.Dir);

                if (deletedAddedAgain * 100 < totalChildren * 90)
                    return false;
            }

            MoveDirectory(
                dir,
                destination.Dir,
                deletedChildren,
                movedChildren,
                parentsCache);

            return true;
        }

        /// <summary>
        /// Counts moved children per destination directory, keyed by reference, and returns the
        /// highest count; unresolvable destinations are skipped, so with none resolved Dir is null
        /// and the count 0. As the test is strictly greater, on a tie the first entry enumerated at
        /// the top count wins.
        /// </summary>
        static MoveDestination GetDestinationWithMostMovedChildren(
            List<ChangedNode> movedChildren,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            Dictionary<ChangedNode, int> destinationsCounter = new Dictionary<ChangedNode, int>(
                new ReferenceEqualityComparer<ChangedNode>());

            foreach (ChangedNode movedChild in movedChildren)
            {
                ChangedNode movedChildDestinationDir =
                    GetMoveDestinationDir(movedChild, parentsCache);

                if (movedChildDestinationDir == null)
                    continue;

                if (destinationsCounter.TryGetValue(movedChildDestinationDir, out int count))
                    destinationsCounter[movedChildDestinationDir] = count + 1;
                else
                    destinationsCounter[movedChildDestinationDir] = 1;
            }

            // Destination directory that contains the most moved children
            ChangedNode mostVotedDestinationDir = null;
            int maxMovedChildren = 0;

            foreach (KeyValuePair<ChangedNode, int> kvp in destinationsCounter)
            {
                if (kvp.Value > maxMovedChildren)
                {
                    mostVotedDestinationDir = kvp.Key;
                    maxMovedChildren = kvp.Value;
                }
            }

            return new MoveDestination(mostVotedDestinationDir, maxMovedChildren);
        }

        /// <summary>
        /// The move reference of a moved-src child points at the destination node, and the
        /// destination directory is that node's parent in the cache; null when either link is
        /// missing.
        /// </summary>
        static ChangedNode GetMoveDestinationDir(
            ChangedNode movedChild,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            ChangedNode dstChild = movedChild.GetMoveReference();
            if (dstChild == null)
                return null;

            if (!parentsCache.TryGetParent(dstChild, out ChangedNode dstDir))
                return null;

            return dstDir;
        }

        /// <summary>
        /// These deleted children are treated by TryMoveDirectory as having moved to the
        /// destination too.
        /// </summary>
        static int CountDeletedAddedAgainAtDestination(
            IReadOnlyList<TreeNode> deletedChildren,
            ChangedNode dstDir)
        {
            if (deletedChildren == null)
                return 0;

            int deletedAddedAgain = 0;
            foreach (TreeNode deletedChild in deletedChildren)
            {
                if (FindAddedChildOfSameType(dstDir, deletedChild) != null)
                    deletedAddedAgain++;
            }

            return deletedAddedAgain;
        }

        /// <summary>
        /// Names are compared ordinally, so a case difference is no match, and a match IsSameType
        /// rejects is discarded.
        /// </summary>
        static ChangedNode FindAddedChildOfSameType(
            ChangedNode dir,
            TreeNode deletedChild)
        {
            ChangedNode addedChild = FindChangedNode.GetRawChildByNameAndStatus<ChangedNode>(
                dir,
                deletedChild.Name,
                TreeNodeStatus.Added,
                System.StringComparison.Ordinal);

            if (addedChild == null)
                return null;

            if (!IsSameType(deletedChild, addedChild))
                return null;

            return addedChild;
        }

        static bool IsSameType(TreeNode deleted, ChangedNode added)
        {
            // A file added where a directory was deleted is a type change,
            // keep it as a plain change
            if (deleted.IsDirectory() != added.IsDirectory())
                return false;

            // A symlink added where a regular file was deleted is a type
            // change too, the symlink should not be merged into the file
            return IsSymLink(deleted) == IsSymLink(added);
        }

        static bool IsSymLink(TreeNode node)
        {
            // A node built from the server has its type in the revision info,
            // a changed node built from git has it in the checkin data
            if (node.RevInfo != null)
                return node.RevInfo.Type == EnumRevisionType.enSymLink;

            return node is ChangedNode changedNode &&
                   changedNode.CheckinData != null &&
                   changedNode.CheckinData.Type == EnumRevisionType.enSymLink;
        }

        /// <summary>
        /// Builds the moved pair src and tn_MT from srcDir and the destination name, places
        /// srcDir's moved and deleted children inside tn_MT, empties srcDir, and swaps src in for
        /// srcDir and tn_MT in for dstDir under their old parents. Both old parents must be in the
        /// cache or nothing changes. The cache entries for src and tn_MT are written last, so
        /// destination lookups in MoveMovedChildrenInside still resolve to dstDir.
        /// </summary>
        static void MoveDirectory(
            ChangedNode srcDir,
            ChangedNode dstDir,
            IReadOnlyList<TreeNode> deletedChildren,
            List<ChangedNode> movedChildren,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            if (!parentsCache.TryGetParent(srcDir, out ChangedNode oldSrcParent))
                return;

            if (!parentsCache.TryGetParent(dstDir, out ChangedNode oldDstParent))
                return;

            Codice.CM.Server.Merge.ChangedTreeOperations.BuildTreeMovedNodes(
                srcDir,
                dstDir.Name,
                out ChangedNode src,
                out ChangedNode tn_MT);

            TreeNodeServer.SetChildren(tn_MT, dstDir, true);

            MoveMovedChildrenInside(movedChildren, dstDir, tn_MT, parentsCache);

            MoveDeletedChildrenInside(deletedChildren, tn_MT, parentsCache);

            srcDir.ClearChildren();

            // Replace the src in the real src dir
            // with a moved "src" copy
            TreeNodeServer.ReplaceChildByReference(oldSrcParent, src, srcDir);
            parentsCache.SetNodeParent(src, oldSrcParent);

            // Replace the dir in the real dst dir
            // with a moved "dst" copy
            TreeNodeServer.ReplaceChildByReference(oldDstParent, tn_MT, dstDir);
            parentsCache.SetNodeParent(tn_MT, oldDstParent);
        }

        /// <summary>
        /// A moved child whose destination lies in dstDir is covered by the directory move: its
        /// destination node goes back to Normal without a move reference and the child itself is
        /// not carried over. A child moved elsewhere stays inside movedDst as moved-src.
        /// </summary>
        static void MoveMovedChildrenInside(
            List<ChangedNode> movedChildren,
            ChangedNode dstDir,
            ChangedNode movedDst,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            foreach (ChangedNode movedChild in movedChildren)
            {
                ChangedNode movedChildDestinationDir =
                    GetMoveDestinationDir(movedChild, parentsCache);

                if (!ReferenceEquals(movedChildDestinationDir, dstDir))
                {
                    AddChildInside(movedChild, movedDst, parentsCache);
                    continue;
                }

                ChangedNode realSrcChild = movedChild.GetMoveReference();
                realSrcChild.Status = TreeNodeStatus.Normal;
                realSrcChild.SetMoveReference(null);
            }
        }

        /// <summary>
        /// Deleted entries that are not ChangedNode are skipped and so are not carried into the
        /// moved directory.
        /// </summary>
        static void MoveDeletedChildrenInside(
            IReadOnlyList<TreeNode> deletedChildren,
            ChangedNode movedDst,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            if (deletedChildren == null)
                return;

            foreach (TreeNode deletedChild in deletedChildren)
            {
                if (deletedChild is not ChangedNode deletedChangedNode)
                    continue;

                ChangedNode addedChild = FindAddedChildOfSameType(movedDst, deletedChild);
                if (addedChild == null)
                {
                    AddChildInside(deletedChangedNode, movedDst, parentsCache);
                    continue;
                }

                // Merging a deleted file with the added file at the same path
                // is a modification, not a delete and add
                deletedChangedNode.Status = TreeNodeStatus.Normal;
                // The deleted node takes the added node's place and checkin data, e.g. a deleted
                // a.txt and an added a.txt become one checked-out a.txt.
                deletedChangedNode.CheckedOut = true;
                deletedChangedNode.CheckinData = addedChild.CheckinData;
                TreeNodeServer.ReplaceChildByReference(movedDst, deletedChangedNode, addedChild);
                parentsCache.SetNodeParent(deletedChangedNode, movedDst);
            }
        }

        static void AddChildInside(
            ChangedNode child,
            ChangedNode dir,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            // Reuse the tree model internal without checks
            dir.AddChildWithoutChecks(child);
            // Add to cache the new internal node
            parentsCache.SetNodeParent(child, dir);
        }

        /// <summary>
        /// Walks the subtree breadth first, dir included, visiting only changed nodes that have
        /// children. A single candidate means false at once: that candidate is the directory being
        /// processed, which stays in the set until settled and cannot lie within its own child's
        /// subtree.
        /// </summary>
        static bool HasCandidateDir(ChangedNode dir, HashSet<ChangedNode> candidateDirs)
        {
            if (candidateDirs.Count == 1)
                return false;

            Queue<ChangedNode> pending = null;
            ChangedNode current = dir;

            while (current != null)
            {
                if (candidateDirs.Contains(current))
                    return true;

                foreach (TreeNode child in current.Children)
                {
                    if (child is not ChangedNode changedChild)
                        continue;

                    if (!changedChild.HasChildren)
                        continue;

                    pending ??= new Queue<ChangedNode>();
                    pending.Enqueue(changedChild);
                }

                current = pending?.Count > 0 ? pending.Dequeue() : null;
            }

            return false;
        }

        readonly struct MoveDestination
        {
            internal readonly ChangedNode Dir;
            internal readonly int MovedChildren;

            internal MoveDestination(ChangedNode dir, int movedChildren)
            {
                Dir = dir;
                MovedChildren = movedChildren;
            }
        }
    }
}
