/*
 * Walks a ChangedNode tree along a slash-separated path, turning each visited TreeNode into a
 * ChangedNode that replaces the original in its parent. FromExistingPath fails with ITEM_NOT_FOUND
 * on any missing segment. The FromPath variants add missing segments as Added nodes instead.
 * TryFromExistingChildName resolves a single child. Name matching is ordinal, optionally
 * case-insensitive.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Merge;

namespace WebAdmin.WorkspaceApi.Controllers
{
    internal static class BuildChangedNode
    {
        internal static ChangedNode FromExistingPath(string path, ChangedNode tree, bool bIgnoreCase)
        {
            // The root path returns the tree itself; other paths are split with empty entries
            // removed, so "/a//b/" resolves like "a/b".
            if (path == "/")
                return tree;

            StringComparison compType = bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);

            ChangedNode chgNode = tree;

            for (int i = 0; i < parts.Length; i++)
            {
                TreeNode child = chgNode.GetChildByName(parts[i], compType);

                if (child == null)
                    throw new CmException("ITEM_NOT_FOUND", path);

                chgNode = BuildChildChangeNode(chgNode, child);
            }

            return chgNode;
        }

        internal static ChangedNode FromPathAndCreateFileIfMissing(string path, ChangedNode tree, bool bIgnoreCase)
        {
            return FromPath(path, bIgnoreCase, tree, false);
        }

        internal static ChangedNode FromPathAndCreateDirIfMissing(string path, ChangedNode tree, bool bIgnoreCase)
        {
            return FromPath(path, bIgnoreCase, tree, true);
        }

        internal static bool TryFromExistingChildName(
            string name,
            bool bIgnoreCase,
            ChangedNode chgNode,
            out ChangedNode chgChild)
        {
            StringComparison compType = bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            TreeNode child = chgNode.GetChildByName(name, compType);

            if (child == null)
            {
                chgChild = null;
                return false;
            }

            chgChild = BuildChildChangeNode(chgNode, child);
            return true;
        }

        static ChangedNode FromPath(string path, bool bIgnoreCase, ChangedNode tree, bool bCreateDir)
        {
            if (path == "/")
                return tree;

            StringComparison compType = bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);

            ChangedNode chgNode = tree;

            for (int i = 0; i < parts.Length; i++)
            {
                TreeNode child = chgNode.GetChildByName(parts[i], compType);

                if (child != null)
                {
                    chgNode = BuildChildChangeNode(chgNode, child);
                    continue;
                }

                // Every missing segment before the last becomes a directory; the last one becomes
                // a directory only in the Dir variant. For "docs/new/readme.md" with only docs
                // present, new is added as a directory and readme.md as a file.
                ChangedNode added = BuildAddedNode(parts[i], bCreateDir || i + 1 < parts.Length);

                // The lookup just above found no child with this name, so the add needs no further
                // checks.
                chgNode.AddChildWithoutChecks(added);
                chgNode = added;
            }

            return chgNode;
        }

        static ChangedNode BuildAddedNode(string name, bool bIsDir)
        {
            ChangedNode node = new ChangedNode(name, null, TreeNodeStatus.Added);
            node.CheckinData = new CheckinItemData();

            if (bIsDir)
            {
                node.CheckinData.Type = EnumRevisionType.enDirectory;
                return node;
            }

            // The file type comes from WellKnownFileTypes using the name and extension; anything
            // not classed as text is stored as binary.
            node.CheckinData.Type = WellKnownFileTypes.GetFileType(
                name, Path.GetExtension(name)) == FileType.Text
                    ? EnumRevisionType.enTextFile
                    : EnumRevisionType.enBinaryFile;

            return node;
        }

        static ChangedNode BuildChildChangeNode(ChangedNode node, TreeNode child)
        {
            ChangedNode childChgNode = ChangedTreeOperations.BuildChangedNode(child);

            // When BuildChangedNode returns a new object, it replaces child in the parent, so
            // later changes made through it are reachable from the tree root.
            if (!object.ReferenceEquals(childChgNode, child))
                Codice.CM.Server.TreeNodeServer.ReplaceChildByReference(
                    node, childChgNode, child);

            return childChgNode;
        }
    }
}
