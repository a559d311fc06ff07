/*
 * Applies a list of parsed git diff entries to a changed tree built from a base tree, producing
 * the tree of additions, deletions, moves, revisions and mode changes to check in. Build walks the
 * entries in order and keeps a ChangedDirectory cursor, so each entry's parent directory is found
 * by climbing from the previous entry's directory to a shared ancestor and walking down from
 * there. A ParentNodeCache records the parent of every node converted or added along the way, and
 * that record is what lets the cursor climb. Directories that lose children are collected and
 * handed to BuildDirectoryChanges once, after all entries are applied.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server.CloudWorkspace.Git.Commands;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    /// <summary>
    /// Converts parsed git-tracked changes into a Plastic SCM changed tree.
    /// </summary>
    internal static class BuildChangedTreeFromGitDiff
    {
        internal static ChangedNode Build(
            TreeNode baseTree,
            IReadOnlyList<GitDiffEntry> entries,
            IReadOnlyDictionary<string, CheckinItemData> contentByPath)
        {
            // The cursor starts at the root, whose path is empty, so the first lookup walks down
            // from the top.
            ChangedNode changedTree = ChangedTreeOperations.BuildChangedNode(baseTree);
            ChangedDirectory currentDir = new(changedTree, ReadOnlyMemory<char>.Empty);
            ParentNodeCache<ChangedNode> parentsCache = new();
            // Nodes are keyed by identity, so a directory that loses several children is stored
            // once.
            HashSet<ChangedNode> dirsWithRemovedChildren = new(new ReferenceEqualityComparer<ChangedNode>());

            for (int i = 0; i < entries.Count; i++)
            {
                Apply(
                    entries[i], contentByPath, ref currentDir,
                    parentsCache, dirsWithRemovedChildren);
            }

            // This runs only after every entry is applied, so each affected directory is processed
            // once with its final set of removed children.
            BuildDirectoryChanges.FromChildren(dirsWithRemovedChildren, parentsCache);
            ChangedTreeOperations.CutNodesFromTree(changedTree);
            return changedTree;
        }

        private static void Apply(
            GitDiffEntry entry,
            IReadOnlyDictionary<string, CheckinItemData> contentByPath,
            ref ChangedDirectory currentDir,
            ParentNodeCache<ChangedNode> parentsCache,
            HashSet<ChangedNode> dirsWithRemovedChildren)
        {
            // The path is split at its last '/'. For "src/a/b.txt" that gives nodeName "b.txt" and
            // directoryPath "src/a"; a path with no '/' gets the empty root path.
            int separatorIndex = entry.Path.LastIndexOf('/');
            ReadOnlySpan<char> nodeName = entry.Path.AsSpan(separatorIndex + 1);
            ReadOnlyMemory<char> directoryPath = entry.Path.AsMemory(
                0, separatorIndex < 0 ? 0 : separatorIndex);

            // Missing directories are created only for entries that add a path. Deletions,
            // modifications and type changes look up existing directories and may get null back.
            ChangedNode directoryNode = GetParentDirectory(
                in currentDir, parentsCache, directoryPath,
                IsNewPath(entry));
            // The cursor moves only when the directory resolves, so a failed lookup leaves it at
            // the last real directory.
            if (directoryNode != null)
                currentDir = new ChangedDirectory(directoryNode, directoryPath);

            if (entry.IsMove)
            {
                // currentDir already points at the destination directory here. ApplyMove climbs
                // from it to find the source.
                ApplyMove(
                    in currentDir, directoryNode, nodeName, entry.SrcPath,
                    entry.OldMode, entry.NewMode, parentsCache,
                    dirsWithRemovedChildren);
                return;
            }

            if (entry.IsDeleted)
            {
                ApplyDelete(
                    directoryNode, nodeName, parentsCache,
                    dirsWithRemovedChildren);
                return;
            }

            // Added and type-changed entries must have uploaded content. A modified entry without
            // content is treated below as a change of mode only.
            contentByPath.TryGetValue(entry.Path, out CheckinItemData checkinData);
            if (checkinData == null && !entry.IsModified)
                throw new NotSupportedException(
                    $"A git '{entry.Status}' entry needs uploaded content " +
                    $"for '{entry.Path}'.");

            if (entry.IsTypeChanged)
            {
                // A type change removes the old file node and adds a fresh one beside it instead
                // of revising it in place.
                ApplyDelete(
                    directoryNode, nodeName, parentsCache,
                    dirsWithRemovedChildren);
                ChangedNode addedNode = AddChild(
                    directoryNode, nodeName, bIsDirectory: false, parentsCache);
                addedNode.CheckedOut = true;
                addedNode.CheckinData = BuildCheckinData(checkinData, entry.NewMode, addedNode);
                return;
            }

            if (checkinData == null)
            {
                ApplyModeChange(directoryNode, nodeName, entry.NewMode, parentsCache);
                return;
            }

            ApplyRevision(
                directoryNode, nodeName, entry.NewMode, checkinData,
                parentsCache);
        }

        private static bool IsNewPath(GitDiffEntry entry)
        {
            // This is true for any entry that is not a deletion, modification or type change,
            // including the destination of a move.
            return !entry.IsDeleted && !entry.IsModified && !entry.IsTypeChanged;
        }

        private static void ApplyRevision(
            ChangedNode directory,
            ReadOnlySpan<char> name,
            int mode,
            CheckinItemData content,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            ChangedNode file = GetOrCreateChild(
                directory, name, bIsDirectory: false, parentsCache);
            file.CheckedOut = true;
            file.CheckinData = BuildCheckinData(content, mode, file);
        }

        private static void ApplyDelete(
            ChangedNode directory,
            ReadOnlySpan<char> name,
            ParentNodeCache<ChangedNode> parentsCache,
            HashSet<ChangedNode> dirsWithRemovedChildren)
        {
            // A delete whose directory or file node cannot be found is ignored.
            ChangedNode child = directory == null
                ? null
                : TryGetChild(directory, name, bIsDirectory: false, parentsCache);
            if (child == null)
                return;

            SetAsDeleted(child);
            // The parent is recorded so Build can compute its directory change after all entries.
            dirsWithRemovedChildren.Add(directory);
        }

        private static void ApplyMove(
            in ChangedDirectory currentDir,
            ChangedNode dstDirectory,
            ReadOnlySpan<char> dstName,
            string srcPath,
            int oldMode,
            int newMode,
            ParentNodeCache<ChangedNode> parentsCache,
            HashSet<ChangedNode> dirsWithRemovedChildren)
        {
            int separatorIndex = srcPath.LastIndexOf('/');
            // The source is resolved from the cursor without creating anything, and the source
            // file must exist.
            ChangedNode srcDirectory = FindSourceDirectory(
                in currentDir, parentsCache,
                srcPath.AsMemory(0, separatorIndex < 0 ? 0 : separatorIndex));

            ChangedNode srcNode = srcDirectory == null
                ? null
                : FindSourceChild(
                    srcDirectory, srcPath.AsSpan(separatorIndex + 1),
                    bIsDirectory: false, parentsCache);
            if (srcNode == null)
                throw new CmException("ITEM_NOT_FOUND", srcPath);

            ChangedTreeOperations.BuildTreeMovedNodes(
                srcNode, dstName.ToString(),
                out ChangedNode dstParentCopy, out ChangedNode dstNodeCopy);

            // The source node is replaced in its directory by the parent-side copy from
            // BuildTreeMovedNodes, and that copy's parent is cached.
            TreeNodeServer.ReplaceChildByReference(srcDirectory, dstParentCopy, srcNode);
            parentsCache.SetNodeParent(dstParentCopy, srcDirectory);
            // Within a single directory the destination directory keeps the child under its new
            // name, so the directory is not recorded as having lost one.
            if (!ReferenceEquals(srcDirectory, dstDirectory))
                dirsWithRemovedChildren.Add(srcDirectory);

            TreeNode existing = dstDirectory.GetChildByName(
                dstNodeCopy.Name, StringComparison.Ordinal);
            // A file already at the destination name is an error. A directory there is marked
            // deleted, and the moved node is added beside it.
            if (existing != null)
            {
                if (!existing.IsDirectory())
                    throw new CmException(
                        "TREE_CANT_ADD_DUPLICATED_NAME",
                        dstNodeCopy.Name, dstDirectory.Name);
                SetAsDeleted(ConvertToChangedNode(dstDirectory, existing, parentsCache));
            }

            dstDirectory.AddChildWithoutChecks(dstNodeCopy);
            parentsCache.SetNodeParent(dstNodeCopy, dstDirectory);

            // If the mode is unchanged, the moved node keeps its checkin data as it is.
            if (newMode == oldMode)
                return;

            SetMode(dstNodeCopy, newMode);
        }

        private static void ApplyModeChange(
            ChangedNode directory,
            ReadOnlySpan<char> name,
            int mode,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            ChangedNode child = TryGetChild(
                directory, name, bIsDirectory: false, parentsCache);
            if (child == null)
                throw new CmException(
                    "ITEM_NOT_FOUND",
                    name.ToString());

            SetMode(child, mode);
        }

        private static void SetMode(ChangedNode node, int mode)
        {
            // Hash and size come from the current revision, so only the file-system protection
            // changes.
            node.CheckedOut = true;
            node.CheckinData.Hash = node.RevInfo.Hash;
            node.CheckinData.Size = node.RevInfo.Size;
            node.CheckinData.ItemFSProtection =
                ResolveGitFileMode.ToItemFSProtection(mode);
        }

        private static CheckinItemData BuildCheckinData(
            CheckinItemData content, int mode, ChangedNode file)
        {
            // Content identity comes from the upload. The type is kept from the existing revision
            // when there is one, and otherwise derived from the git mode and the name, as for
            // nodes added by AddChild.
            return new CheckinItemData()
            {
                NewId = content.NewId,
                Hash = content.Hash,
                Size = content.Size,
                Type = file.RevInfo != null
                    ? file.RevInfo.Type
                    : ResolveGitFileMode.ToRevisionType(mode, file.Name),
                ItemFSProtection = ResolveGitFileMode.ToItemFSProtection(mode),
            };
        }

        private static ChangedNode GetParentDirectory(
            in ChangedDirectory currentDir,
            ParentNodeCache<ChangedNode> parentsCache,
            ReadOnlyMemory<char> directoryPath,
            bool bCreateMissing)
        {
            ReadOnlySpan<char> remainingPath = directoryPath.Span;
            // Fast path: an entry in the same directory as the previous one needs no walk.
            if (remainingPath.SequenceEqual(currentDir.Path.Span))
                return currentDir.Node;

            // Example: with the cursor at "src/a" and a target of "src/b/c", the climb stops at
            // "src", startIndex becomes 4, and the walk visits "b" (endIndex 5) and then "c"
            // (endIndex 7).
            ChangedDirectory commonParent = GetCommonParent(
                in currentDir, parentsCache, remainingPath);
            int startIndex = RelativeDirectoryPathStartIndex(in commonParent);

            while (startIndex < remainingPath.Length)
            {
                int separator = remainingPath[startIndex..].IndexOf('/');
                int endIndex = separator < 0
                    ? remainingPath.Length
                    : startIndex + separator;
                ReadOnlySpan<char> name = remainingPath[startIndex..endIndex];
                ChangedNode currentNode = commonParent.Node;
                ChangedNode directory = bCreateMissing
                    ? GetOrCreateChild(
                        currentNode, name, bIsDirectory: true, parentsCache)
                    : TryGetChild(
                        currentNode, name, bIsDirectory: true, parentsCache);

                if (directory == null)
                    return null;

                // Each step records the node with the path prefix up to that segment.
                // GetCommonParent and ParentPath rely on this when the cursor later climbs.
                commonParent = new ChangedDirectory(
                    directory, directoryPath.Slice(0, endIndex));
                startIndex = endIndex + 1;
            }

            return commonParent.Node;
        }

        private static ChangedDirectory GetCommonParent(
            in ChangedDirectory directory,
            ParentNodeCache<ChangedNode> parentsCache,
            ReadOnlySpan<char> path)
        {
            ChangedDirectory current = directory;
            // The climb stops at the first ancestor whose path is a strict prefix of the target,
            // or at the root. The root has an empty path, and an empty path always matches. A
            // directory whose path equals the target is not its own prefix, so the climb moves to
            // its parent.
            while (!IsParentPath(current.Path.Span, path) &&
                parentsCache.TryGetParent(current.Node, out ChangedNode parent))
            {
                current = new ChangedDirectory(
                    parent, ParentPath(in current));
            }

            return current;
        }

        private static ReadOnlyMemory<char> ParentPath(in ChangedDirectory directory)
        {
            // The path is assumed to end with the node's name. For "src/a" with name "a", 5 - 1 -
            // 1 = 3 gives "src". A top-level directory, whose path is only its name, yields the
            // empty root path.
            int nameLength = directory.Node.Name.Length;
            if (directory.Path.Length != nameLength)
                return directory.Path[..(directory.Path.Length - nameLength - 1)];

            return default;
        }

        private static int RelativeDirectoryPathStartIndex(
            in ChangedDirectory directory)
        {
            // This skips the directory path and its '/' separator: "src" gives 4, while the root
            // gives 0.
            return directory.Path.Length == 0 ? 0 : directory.Path.Length + 1;
        }

        private static ChangedNode FindSourceDirectory(
            in ChangedDirectory currentDir,
            ParentNodeCache<ChangedNode> parentsCache,
            ReadOnlyMemory<char> directoryPath)
        {
            ReadOnlySpan<char> remainingPath = directoryPath.Span;
            ChangedDirectory commonParent = GetCommonParent(
                in currentDir, parentsCache, remainingPath);
            if (commonParent.Path.Span.SequenceEqual(remainingPath))
                return commonParent.Node;

            ChangedNode directory = commonParent.Node;
            ReadOnlySpan<char> relativePath = remainingPath[
                RelativeDirectoryPathStartIndex(in commonParent)..];
            // A source can sit under a directory that an earlier entry already deleted. Every
            // directory reached beneath a deleted one is marked deleted too, so converted nodes
            // match their ancestor.
            bool isParentDeleted = directory.Deleted;

            while (!relativePath.IsEmpty)
            {
                directory = FindSourceChild(
                    directory, NextName(ref relativePath),
                    bIsDirectory: true, parentsCache);
                if (directory == null)
                    return null;

                isParentDeleted = isParentDeleted || directory.Deleted;
                if (isParentDeleted)
                    SetAsDeleted(directory);
            }

            return directory;
        }

        private static ChangedNode FindSourceChild(
            ChangedNode directory,
            ReadOnlySpan<char> name,
            bool bIsDirectory,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            // The scan returns the first child in order that matches both kind and name. A
            // directory can hold several children with one name, such as a deleted node beside the
            // added node that replaced it, so this can differ from a lookup by name alone.
            if (!directory.HasChildren)
                return null;

            foreach (TreeNode child in directory.Children)
            {
                if (child.IsDirectory() != bIsDirectory ||
                    !name.Equals(child.Name.AsSpan(), StringComparison.Ordinal))
                {
                    continue;
                }

                return ConvertToChangedNode(directory, child, parentsCache);
            }

            return null;
        }

        private static bool IsParentPath(
            ReadOnlySpan<char> directoryPath, ReadOnlySpan<char> childPath)
        {
            // The empty root path is a parent of every path. Otherwise the prefix must be followed
            // by '/', so "src" is not a parent of "src2/x".
            if (directoryPath.IsEmpty)
                return true;

            if (directoryPath.Length >= childPath.Length)
                return false;

            return childPath[directoryPath.Length] == '/' &&
                childPath[..directoryPath.Length].SequenceEqual(directoryPath);
        }

        private static ChangedNode TryGetChild(
            ChangedNode directory,
            ReadOnlySpan<char> name,
            bool bIsDirectory,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            ChangedNode child = Find(directory, name, parentsCache);
            // Returns null both when no child has the name and when the child with that name is of
            // the other kind.
            return child != null && child.IsDirectory() == bIsDirectory
                ? child
                : null;
        }

        private static ChangedNode GetOrCreateChild(
            ChangedNode directory,
            ReadOnlySpan<char> name,
            bool bIsDirectory,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            // For a file inside a directory with Added status, no lookup is done and a new child
            // is always added.
            ChangedNode existing = bIsDirectory || !directory.Added
                ? Find(directory, name, parentsCache)
                : null;

            if (existing == null)
                return AddChild(directory, name, bIsDirectory, parentsCache);

            if (existing.IsDirectory() == bIsDirectory)
                return existing;

            // If the existing node is of the other kind, it is marked deleted and stays in place
            // while the new node is added beside it under the same name.
            SetAsDeleted(existing);
            return AddChild(directory, name, bIsDirectory, parentsCache);
        }

        private static ChangedNode AddChild(
            ChangedNode directory,
            ReadOnlySpan<char> name,
            bool bIsDirectory,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            ChangedNode child = new(name.ToString(), (RevisionInfo)null,
                TreeNodeStatus.Added);

            if (bIsDirectory)
            {
                // A new directory gets its checkin data here, with protection -1. A new file gets
                // checkin data from its caller.
                child.CheckinData = new CheckinItemData();
                child.CheckinData.Type = EnumRevisionType.enDirectory;
                child.CheckinData.ItemFSProtection = -1;
            }

            directory.AddChildWithoutChecks(child);
            parentsCache.SetNodeParent(child, directory);
            return child;
        }

        private static void SetAsDeleted(ChangedNode node)
        {
            SetDeletedStatus(node);
            if (!node.HasChildren)
                return;

            // Descendants are marked breadth-first. Nodes that are not ChangedNode instances,
            // nodes that are move sources and nodes already deleted are skipped, and their
            // subtrees are not entered.
            Queue<ChangedNode> pending = new();
            pending.Enqueue(node);

            while (pending.Count > 0)
            {
                foreach (TreeNode childNode in pending.Dequeue().Children)
                {
                    if (childNode is not ChangedNode child ||
                        child.MovedSrc || child.Deleted)
                        continue;

                    SetDeletedStatus(child);
                    if (child.HasChildren)
                        pending.Enqueue(child);
                }
            }
        }

        private static void SetDeletedStatus(ChangedNode node)
        {
            node.Status = TreeNodeStatus.Deleted;
            node.CheckedOut = false;
            // Clearing the checkin data means a deleted node carries no content to check in.
            node.CheckinData = null;
        }

        private static ChangedNode Find(
            ChangedNode directory,
            ReadOnlySpan<char> name,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            TreeNode child = directory.GetChildByName(
                name, StringComparison.Ordinal);
            return child == null
                ? null
                : ConvertToChangedNode(directory, child, parentsCache);
        }

        private static ChangedNode ConvertToChangedNode(
            ChangedNode directory,
            TreeNode child,
            ParentNodeCache<ChangedNode> parentsCache)
        {
            // BuildChangedNode can return the same object or a new one. Only a new object is
            // swapped into the parent's children, by reference, so later lookups find the changed
            // node. The parent cache is updated either way.
            ChangedNode childNode = ChangedTreeOperations.BuildChangedNode(child);
            parentsCache.SetNodeParent(childNode, directory);
            if (ReferenceEquals(childNode, child))
                return childNode;

            TreeNodeServer.ReplaceChildByReference(directory, childNode, child);
            return childNode;
        }

        private static ReadOnlySpan<char> NextName(ref ReadOnlySpan<char> remainingPath)
        {
            // Removes and returns the first segment: "a/b" returns "a" and leaves "b", then
            // returns "b" and leaves the path empty.
            int separator = remainingPath.IndexOf('/');
            if (separator < 0)
            {
                ReadOnlySpan<char> last = remainingPath;
                remainingPath = ReadOnlySpan<char>.Empty;
                return last;
            }

            ReadOnlySpan<char> name = remainingPath[..separator];
            remainingPath = remainingPath[(separator + 1)..];
            return name;
        }

        /// <summary>
        /// Pairs a node with its '/'-separated path from the root. The root's path is empty. Build
        /// uses it as the cursor between entries.
        /// </summary>
        private readonly struct ChangedDirectory
        {
            internal readonly ChangedNode Node;
            internal readonly ReadOnlyMemory<char> Path;

            internal ChangedDirectory(ChangedNode node, ReadOnlyMemory<char> path)
            {
                Node = node;
                Path = path;
            }
        }
    }
}
