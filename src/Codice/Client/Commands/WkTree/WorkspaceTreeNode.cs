/*
 * In-memory workspace tree node holding an item's repository spec, revision, local file info,
 * name, protection value and children, plus a ChangeType bit set recording what changed. Callers
 * change nodes through nested static classes. Update and Dir edit data or children, set change
 * bits, and mark ancestors with IncludeChanges so changed subtrees can be found from the root. Raw
 * does the same kinds of edits with no change tracking, and Testing exposes fields directly. The
 * child list is null until InitChildren or InitChildrenWithKnownSize runs, and the Dir and Raw
 * child methods use it without null checks.
 */
using System.Collections.Generic;
using System;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Commands.WkTree
{
    public class WorkspaceTreeNode
    {
        public bool bVisited;
        public bool bMarkedAsRemoved;

        public int FileIndex { get { return mFileIndex; } }

        /// <summary>
        /// A null list, meaning children were never initialized, reads the same as an empty one.
        /// </summary>
        public bool HasChildren { get { return mChildren != null &&
            mChildren.Count > 0; } }

        public int ChildrenCount { get {
                if (mChildren == null)
                    return 0;

                return mChildren.Count;
            }
        }

        public string Name { get { return mName; } }
        public RepositorySpec RepSpec { get { return mRepSpec; } }
        public RevisionInfo RevInfo { get { return mRevInfo; } }
        public FileLocalInfo LocalInfo { get { return mLocalInfo; } }

        public ChangeType Change { get { return mChange; } }
        public int ItemFsProtection { get { return mItemFsProtection; } }

        public WorkspaceTreeNode Parent { get { return mParent; } }
        public IEnumerable<WorkspaceTreeNode> Children { get { return mChildren; } }

        /// <summary>
        /// Bits are combined with |=, so a node can carry several at once. Within this class only
        /// Raw.CleanChange clears them.
        /// </summary>
        [Flags]
        public enum ChangeType : byte
        {
            None = 0,
            Changed = 1,
            /// <summary>
            /// Set on the ancestors of an edited node, never on the edited node itself.
            /// </summary>
            IncludeChanges = 2,
            ReplaceChild = 4,
            AddChild = 8,
            DeleteChild = 16,
            Renamed = 32,
            FileToDirTypeChange = 64
        }

        /// <summary>
        /// Change starts as None and children as null. The node has no parent until Dir or
        /// Raw.AddChild attaches it.
        /// </summary>
        public WorkspaceTreeNode(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            FileLocalInfo localInfo,
            string name,
            int itemFsProtection,
            int fileIndex)
        {
            mRepSpec = repSpec;
            mRevInfo = revInfo;
            mLocalInfo = localInfo;
            mItemFsProtection = itemFsProtection;
            mName = name;

            mFileIndex = fileIndex;
        }

        /// <summary>
        /// Replaces any existing list, dropping the old children without clearing their parent
        /// links.
        /// </summary>
        public void InitChildren()
        {
            mChildren = new List<WorkspaceTreeNode>();
        }

        /// <summary>
        /// Same as InitChildren but preallocates room for size children.
        /// </summary>
        public void InitChildrenWithKnownSize(int size)
        {
            mChildren = new List<WorkspaceTreeNode>(size);
        }

        /// <summary>
        /// Walks the subtree depth first. On each node whose child list is not null, it clears the
        /// list, sets it to null and releases RevInfo; a node with a null list returns at once.
        /// Parent links, names and local info are left as they are.
        /// </summary>
        public void Dispose()
        {
            if (Children == null)
                return;

            foreach (WorkspaceTreeNode child in Children)
                child.Dispose();

            mChildren.Clear();
            mChildren = null;

            mRevInfo = null;
        }

        int mItemFsProtection = -1;

        string mName;

        RepositorySpec mRepSpec;
        RevisionInfo mRevInfo;
        FileLocalInfo mLocalInfo;

        WorkspaceTreeNode mParent;

        List<WorkspaceTreeNode> mChildren;

        int mFileIndex = NO_FILE_INDEX;
        public static int NO_FILE_INDEX = -1;

        /// <summary>
        /// Protected so derived types can set bits; other code reads it only through Change.
        /// </summary>
        protected ChangeType mChange;

        /// <summary>
        /// Each method writes node data, sets Changed, or Renamed for names, on the node itself,
        /// then marks its ancestors; a node without a parent marks nothing.
        /// </summary>
        public static class Update
        {
            /// <summary>
            /// The type check runs before mRevInfo is overwritten, since it compares the old and
            /// new revisions. A null revInfo throws in that check if the node already has a
            /// revision.
            /// </summary>
            public static void UpdateRevisionInfo(
                WorkspaceTreeNode node, RevisionInfo revInfo)
            {
                if (IsFileToDirTypeChange(node.RevInfo, revInfo))
                    node.mChange |= ChangeType.FileToDirTypeChange;

                node.mRevInfo = revInfo;

                node.mChange |= ChangeType.Changed;

                MarkParentsAsIncludeChanges(node.Parent);
            }

            /// <summary>
            /// Sets Changed even when the new local info equals the old one.
            /// </summary>
            public static void UpdateLocalInfo(
                WorkspaceTreeNode node, FileLocalInfo localInfo)
            {
                node.mLocalInfo = localInfo;

                node.mChange |= ChangeType.Changed;

                MarkParentsAsIncludeChanges(node.Parent);
            }

            /// <summary>
            /// Sets Changed even when fsProt equals the current value.
            /// </summary>
            public static void UpdateItemFsProtection(
                WorkspaceTreeNode node, int fsProt)
            {
                node.mItemFsProtection = fsProt;

                node.mChange |= ChangeType.Changed;

                MarkParentsAsIncludeChanges(node.Parent);
            }

            /// <summary>
            /// Passing the same name, compared ordinally by ==, changes nothing and sets no bit. A
            /// real rename sets Renamed, not Changed.
            /// </summary>
            public static void UpdateName(
                WorkspaceTreeNode node, string name)
            {
                if (node.mName == name)
                    return;

                node.mName = name;

                node.mChange |= ChangeType.Renamed;

                MarkParentsAsIncludeChanges(node.Parent);
            }

            /// <summary>
            /// This and the overloads below all end in UpdateRepSpecRevisionFsProtAndLocalInfo,
            /// passing the node's current values for the fields they do not change, so each sets
            /// Changed even if nothing differs.
            /// </summary>
            public static void UpdateRepSpec(
                WorkspaceTreeNode node, RepositorySpec repSpec)
            {
                UpdateRepSpecRevisionFsProtAndLocalInfo(
                    node, repSpec, node.mRevInfo, node.mLocalInfo, node.mItemFsProtection);
            }

            public static void UpdateRepSpecAndRevisionInfo(
                WorkspaceTreeNode node, RepositorySpec repSpec, RevisionInfo revInfo)
            {
                UpdateRepSpecRevisionFsProtAndLocalInfo(
                    node, repSpec, revInfo, node.mLocalInfo, node.mItemFsProtection);
            }

            public static void UpdateRevisionAndLocalInfo(
                WorkspaceTreeNode node, RevisionInfo revInfo, FileLocalInfo localInfo)
            {
                UpdateRevisionFsProtAndLocalInfo(
                    node, revInfo, localInfo, node.mItemFsProtection);
            }

            public static void UpdateRevisionAndFsProt(
                WorkspaceTreeNode node, RevisionInfo revInfo, int fsProt)
            {
                UpdateRevisionFsProtAndLocalInfo(
                    node, revInfo, node.mLocalInfo, fsProt);
            }

            public static void UpdateRevisionFsProtAndLocalInfo(
                WorkspaceTreeNode node, RevisionInfo revInfo,
                FileLocalInfo localInfo, int fsProt)
            {
                UpdateRepSpecRevisionFsProtAndLocalInfo(
                    node, node.mRepSpec, revInfo, localInfo, fsProt);
            }

            /// <summary>
            /// Checks for a type change before any field is overwritten, so the comparison uses the
            /// old revision.
            /// </summary>
            public static void UpdateRepSpecRevisionFsProtAndLocalInfo(
                WorkspaceTreeNode node, RepositorySpec repSpec,
                RevisionInfo revInfo, FileLocalInfo localInfo, int fsProt)
            {
                if (IsFileToDirTypeChange(node.RevInfo, revInfo))
                    node.mChange |= ChangeType.FileToDirTypeChange;

                node.mRepSpec = repSpec;
                node.mRevInfo = revInfo;
                node.mLocalInfo = localInfo;
                node.mItemFsProtection = fsProt;

                node.mChange |= ChangeType.Changed;

                MarkParentsAsIncludeChanges(node.Parent);
            }

            /// <summary>
            /// Stopping early assumes an ancestor that already has the bit has marked ancestors
            /// too; Raw.CleanChange or Raw.AddChild can leave a chain where that does not hold.
            /// Example: in root &gt; a &gt; b &gt; c with root and a marked, calling this from c's
            /// parent b sets b, then stops at a.
            /// </summary>
            internal static void MarkParentsAsIncludeChanges(WorkspaceTreeNode parent)
            {
                // Keep marking only if the parent nodes are not marked already as IncludeChanges
                // This ensures that highly nested trees iterate over the minimum amount of parent nodes
                for (WorkspaceTreeNode currentParent = parent;
                     currentParent != null;
                     currentParent = currentParent.mParent)
                {
                    if ((currentParent.mChange & ChangeType.IncludeChanges) ==
                        ChangeType.IncludeChanges)
                        return;

                    currentParent.mChange |= ChangeType.IncludeChanges;
                }
            }

            /// <summary>
            /// True when exactly one of the two revisions is a directory, so a change from
            /// directory to file counts as well. Example: an old enDirectory and a new file give
            /// true == false, which is false, negated to true. A null newRev throws if existingRev
            /// is not null.
            /// </summary>
            static bool IsFileToDirTypeChange(
                RevisionInfo existingRev, RevisionInfo newRev)
            {
                // This node is being removed from RO - it will no longer have a RevInfo
                if (existingRev == null)
                    return false;

                return !(
                    (existingRev.Type == EnumRevisionType.enDirectory) ==
                    (newRev.Type == EnumRevisionType.enDirectory));
            }
        }

        /// <summary>
        /// Child edits with change tracking: each keeps parent links in step, sets a child-change
        /// bit on this node, and marks its ancestors.
        /// </summary>
        public static class Dir
        {
            /// <summary>
            /// Removes oldChild by reference, since Equals is not overridden, and appends newChild
            /// at the end, so child order can change. If oldChild is absent, newChild is still
            /// added and oldChild's parent is still cleared.
            /// </summary>
            public static void ReplaceChild(
                WorkspaceTreeNode node, WorkspaceTreeNode oldChild, WorkspaceTreeNode newChild)
            {
                node.mChildren.Remove(oldChild);
                oldChild.mParent = null;

                node.mChildren.Add(newChild);
                newChild.mParent = node;

                node.mChange |= ChangeType.ReplaceChild;

                Update.MarkParentsAsIncludeChanges(node.Parent);
            }

            /// <summary>
            /// Appends at the end without checking names or any parent the child already has.
            /// </summary>
            public static void AddChild(WorkspaceTreeNode node, WorkspaceTreeNode child)
            {
                node.mChildren.Add(child);
                child.mParent = node;

                node.mChange |= ChangeType.AddChild;

                Update.MarkParentsAsIncludeChanges(node.Parent);
            }

            /// <summary>
            /// When no child matches, the node is left untouched and no bit is set. The comparer
            /// decides case sensitivity, and only the last matching child is removed, since Raw
            /// scans from the end.
            /// </summary>
            public static void RemoveChildByName(
                WorkspaceTreeNode node, string name,
                IEqualityComparer<string> comparer)
            {
                WorkspaceTreeNode childRemoved = Raw.
                    RemoveChildByName(node, name, comparer);

                if (childRemoved == null)
                    return;

                childRemoved.mParent = null;

                node.mChange |= ChangeType.DeleteChild;

                Update.MarkParentsAsIncludeChanges(node.Parent);
            }

            /// <summary>
            /// Removes every child whose name is in the set, using the set's own comparer. An empty
            /// result returns before DeleteChild is set, and the returned list is in reverse child
            /// order.
            /// </summary>
            public static List<WorkspaceTreeNode> RemoveChildrenByName(
                WorkspaceTreeNode node, HashSet<string> childrenNames)
            {
                List<WorkspaceTreeNode> result = Raw.RemoveChildrenByName(
                    node, childrenNames);

                if (result.Count == 0)
                    return result;

                foreach (WorkspaceTreeNode childRemoved in result)
                    childRemoved.mParent = null;

                node.mChange |= ChangeType.DeleteChild;

                Update.MarkParentsAsIncludeChanges(node.Parent);

                return result;
            }
        }

        /// <summary>
        /// Edits with no change bits and no ancestor marking. Of the child helpers, only AddChild
        /// sets a parent link; ReplaceChildByReference, AddWithoutParentUpdate and the remove
        /// helpers leave parent links as they are.
        /// </summary>
        public static class Raw
        {
            /// <summary>
            /// Every field is null or a sentinel, and children stay null until InitChildren is
            /// called.
            /// </summary>
            public static WorkspaceTreeNode BuildEmpty()
            {
                return new WorkspaceTreeNode(null, null, null, null, -1, NO_FILE_INDEX);
            }

            public static void SetFileIndex(WorkspaceTreeNode node, int fileIndex)
            {
                node.mFileIndex = fileIndex;
            }

            public static void SetRepSpecRevisionFsProtAndLocalInfo(
                WorkspaceTreeNode node, RepositorySpec repSpec, RevisionInfo revInfo,
                FileLocalInfo localInfo, int fsProt)
            {
                node.mRepSpec = repSpec;
                node.mRevInfo = revInfo;
                node.mLocalInfo = localInfo;
                node.mItemFsProtection = fsProt;
            }

            public static void SetName(WorkspaceTreeNode node, string name)
            {
                node.mName = name;
            }

            public static void SetLocalInfo(
                WorkspaceTreeNode node, FileLocalInfo localInfo)
            {
                node.mLocalInfo = localInfo;
            }

            /// <summary>
            /// Swaps the child in place at the same index, matching by reference, so order is kept.
            /// An absent oldChild makes this a no-op, and neither child's parent link changes.
            /// </summary>
            public static void ReplaceChildByReference(
                WorkspaceTreeNode parent, WorkspaceTreeNode oldChild, WorkspaceTreeNode newChild)
            {
                for (int i = 0; i < parent.mChildren.Count; i++)
                {
                    if (!object.ReferenceEquals(oldChild, parent.mChildren[i]))
                        continue;

                    parent.mChildren[i] = newChild;
                    return;
                }
            }

            public static void AddChild(WorkspaceTreeNode node, WorkspaceTreeNode child)
            {
                node.mChildren.Add(child);
                child.mParent = node;
            }

            public static void AddWithoutParentUpdate(
                WorkspaceTreeNode parent, WorkspaceTreeNode child)
            {
                parent.mChildren.Add(child);
            }

            public static void RemoveWithoutParentUpdate(
                WorkspaceTreeNode parent, WorkspaceTreeNode child)
            {
                parent.mChildren.Remove(child);
            }

            /// <summary>
            /// Clears only this node's link; the former parent's child list still holds the node.
            /// </summary>
            public static void CleanParent(WorkspaceTreeNode node)
            {
                node.mParent = null;
            }

            /// <summary>
            /// Also clears IncludeChanges, so a later marking that reaches this node sets the bit
            /// again and keeps climbing.
            /// </summary>
            public static void CleanChange(WorkspaceTreeNode node)
            {
                node.mChange = ChangeType.None;
            }

            /// <summary>
            /// Scans from the end and returns the last matching child, or null when none match.
            /// </summary>
            public static WorkspaceTreeNode RemoveChildByName(
                WorkspaceTreeNode node, string name,
                IEqualityComparer<string> comparer)
            {
                for (int i = node.mChildren.Count - 1; i >= 0; i--)
                {
                    WorkspaceTreeNode child = node.mChildren[i];

                    if (!comparer.Equals(child.Name, name))
                        continue;

                    node.mChildren.RemoveAt(i);
                    return child;
                }

                return null;
            }

            /// <summary>
            /// Going backwards keeps the indices valid across RemoveAt, so removed children come
            /// out last first. Example: children [a, b, c] and names {a, c} yield [c, a].
            /// </summary>
            public static List<WorkspaceTreeNode> RemoveChildrenByName(
                WorkspaceTreeNode node, HashSet<string> names)
            {
                List<WorkspaceTreeNode> childrenRemoved = new List<WorkspaceTreeNode>();

                for (int i = node.mChildren.Count - 1; i >= 0; i--)
                {
                    WorkspaceTreeNode child = node.mChildren[i];

                    if (!names.Contains(child.Name))
                        continue;

                    node.mChildren.RemoveAt(i);
                    childrenRemoved.Add(child);
                }

                return childrenRemoved;
            }
        }

        /// <summary>
        /// Direct field access with no change bits, parent links or null checks. SetChildren
        /// installs the given list object itself, and GetChildren returns the node's own list.
        /// </summary>
        public static class Testing
        {
            public static WorkspaceTreeNode GetChildAt(
                WorkspaceTreeNode node, int index)
            {
                return node.mChildren[index];
            }

            public static void SetChildren(
                WorkspaceTreeNode node, List<WorkspaceTreeNode> children)
            {
                node.mChildren = children;
            }

            public static void SetRepSpec(
                WorkspaceTreeNode node, RepositorySpec repSpec)
            {
                node.mRepSpec = repSpec;
            }

            public static void SetRevision(
                WorkspaceTreeNode node, RevisionInfo rev)
            {
                node.mRevInfo = rev;
            }

            public static void SetName(WorkspaceTreeNode node, string name)
            {
                node.mName = name;
            }

            public static void SetFsProt(WorkspaceTreeNode node, int fsProt)
            {
                node.mItemFsProtection = fsProt;
            }

            public static void CleanChildren(WorkspaceTreeNode node)
            {
                node.mChildren = null;
            }

            public static List<WorkspaceTreeNode> GetChildren(WorkspaceTreeNode node)
            {
                return node.mChildren;
            }
        }
    }
}
