/*
 * Builds a changed tree from Git tree entries, each paired by index with its uploaded checkin
 * data: every entry becomes an added file node, and the directories on its path become added nodes
 * under a normal root. FromGit keeps a stack of directories from the root to the current one, and
 * when an entry's directory differs from the previous entry's, GetOrCreateParentDir keeps the
 * matching leading part of the stack and creates the rest. Entries of one directory must therefore
 * come together, as a directory reached again after the stack moved away is created a second time.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using ChangedNode = Codice.CM.Common.Tree.ChangedNode;

using Codice.CM.Server.CloudWorkspace.Git.Commands;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class BuildInitialPlasticChangedTree
    {
        internal static ChangedNode FromGit(
            IReadOnlyList<GitTreeEntry> entries,
            IReadOnlyList<CheckinItemData> uploadedCiData,
            RevisionInfo rootRevInfo)
        {
            ChangedNode rootNode = BuildRootNode(rootRevInfo);

            List<ChangedNode> dirStack = new List<ChangedNode>();
            dirStack.Add(rootNode);

            ChangedNode currentDir = rootNode;
            // A span over the previous entry's path, so a change of directory is spotted by
            // comparing characters without allocating a string.
            ReadOnlySpan<char> lastParentPath = string.Empty;

            for (int i = 0; i < entries.Count; i++)
            {
                GitTreeEntry entry = entries[i];

                int lastSlash = entry.Path.LastIndexOf('/');

                ReadOnlySpan<char> entryDirPath = lastSlash >= 0
                    ? entry.Path.AsSpan(0, lastSlash)
                    : ReadOnlySpan<char>.Empty;

                if (!entryDirPath.SequenceEqual(lastParentPath))
                {
                    currentDir = GetOrCreateParentDir(entryDirPath, lastParentPath, dirStack);
                    lastParentPath = entryDirPath;
                }

                // The text after the last slash, or the whole path when there is none, since
                // lastSlash + 1 is then 0.
                ChangedNode fileNode = BuildFileNode(
                    entry.Path.Substring(lastSlash + 1),
                    entry.Mode,
                    uploadedCiData[i]);

                currentDir.AddChildWithoutChecks(fileNode);
            }

            return rootNode;
        }

        static ChangedNode GetOrCreateParentDir(
            ReadOnlySpan<char> entryDirPath,
            ReadOnlySpan<char> lastParentPath,
            List<ChangedNode> dirStack)
        {
            // A root-level entry cuts the stack back to the root alone.
            if (entryDirPath.IsEmpty)
            {
                if (lastParentPath.IsEmpty)
                    return dirStack[0];

                dirStack.RemoveRange(1, dirStack.Count - 1);
                return dirStack[0];
            }

            ReadOnlySpan<char> remainingDirPath = entryDirPath;

            // After a root-level entry the stack holds only the root, so there is nothing to
            // match.
            if (!lastParentPath.IsEmpty)
            {
                // Reuse matching directories from the stack without recounting separators
                int matchIdx = 1;
                // E.g. stack root, src, lib and a new entry in src/app/x: src matches and is
                // followed by '/', leaving app/x; lib does not match app, so lib is dropped, and
                // app and x are created under src, with x returned.
                while (matchIdx < dirStack.Count)
                {
                    ChangedNode stackDir = dirStack[matchIdx];

                    if (stackDir.Name.Length > remainingDirPath.Length)
                        break;

                    ReadOnlySpan<char> nameInPath = remainingDirPath.Slice(0, stackDir.Name.Length);

                    if (!stackDir.Name.AsSpan().SequenceEqual(nameInPath))
                        break;

                    if (stackDir.Name.Length == remainingDirPath.Length)
                    {
                        matchIdx++;
                        remainingDirPath = ReadOnlySpan<char>.Empty;
                        break;
                    }

                    // A name match must end at a slash, so a stack entry src does not match a path
                    // starting srcx.
                    if (remainingDirPath[stackDir.Name.Length] != '/')
                        break;

                    remainingDirPath = remainingDirPath.Slice(nameInPath.Length + 1);
                    matchIdx++;
                }

                if (matchIdx < dirStack.Count)
                    dirStack.RemoveRange(matchIdx, dirStack.Count - matchIdx);
            }

            ChangedNode parentDir = dirStack[dirStack.Count - 1];

            if (remainingDirPath.IsEmpty)
                return parentDir;

            while (true)
            {
                int slashIdx = remainingDirPath.IndexOf('/');

                ReadOnlySpan<char> currentSegment = slashIdx < 0
                    ? remainingDirPath
                    : remainingDirPath.Slice(0, slashIdx);

                ChangedNode createdDir = BuildDirNode(currentSegment.ToString());
                parentDir.AddChildWithoutChecks(createdDir);
                dirStack.Add(createdDir);
                parentDir = createdDir;

                if (slashIdx < 0)
                    return createdDir;

                remainingDirPath = remainingDirPath.Slice(slashIdx + 1);
            }
        }

        /// <summary>
        /// Only the root keeps revision info and Normal status; every directory and file built
        /// below it is Added with no revision info.
        /// </summary>
        static ChangedNode BuildRootNode(RevisionInfo rootRevInfo)
        {
            ChangedNode rootNode = new ChangedNode(
                String.Empty,
                rootRevInfo,
                TreeNodeStatus.Normal);
            rootNode.CheckedOut = true;

            rootNode.CheckinData = new CheckinItemData();
            rootNode.CheckinData.Type = EnumRevisionType.enDirectory;
            rootNode.CheckinData.ItemFSProtection = -1;

            return rootNode;
        }

        static ChangedNode BuildDirNode(string name)
        {
            ChangedNode dirNode = new ChangedNode(
                name,
                null,
                TreeNodeStatus.Added);

            dirNode.CheckedOut = true;

            dirNode.CheckinData = new CheckinItemData();
            dirNode.CheckinData.Type = EnumRevisionType.enDirectory;
            dirNode.CheckinData.ItemFSProtection = -1;

            return dirNode;
        }

        /// <summary>
        /// The given checkin data is changed in place, with type and protection taken from the Git
        /// mode and name, and becomes the node's own.
        /// </summary>
        static ChangedNode BuildFileNode(string name, int mode, CheckinItemData ciData)
        {
            ciData.Type = ResolveGitFileMode.ToRevisionType(mode, name);
            ciData.ItemFSProtection = ResolveGitFileMode.ToItemFSProtection(mode);

            ChangedNode fileNode = new ChangedNode(
                name,
                null,
                TreeNodeStatus.Added);

            fileNode.CheckedOut = true;

            fileNode.CheckinData = ciData;

            return fileNode;
        }
    }
}
