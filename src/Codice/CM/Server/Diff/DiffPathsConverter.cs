/*
 * Rewrites the source-side paths of moved and deleted items into destination terms when one of
 * their ancestors was itself moved or renamed. For each item it climbs the source parent chain
 * kept in ParentItemCache until it reaches an item in the moved-by-item map. It then rebuilds the
 * path as that ancestor's destination path plus the item's path relative to the ancestor. DiffTree
 * calls both methods only after it has recorded every move and filled the parent cache.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.Diff
{
    internal static class DiffPathsConverter
    {
        internal static void ConvertSourceMovesToDestinationPath(
            List<DiffMoved> moved,
            Dictionary<object, DiffMoved> movedByItem,
            ParentItemCache srcParents)
        {
            foreach (DiffMoved diff in moved)
            {
                // Moves that keep the same parent item are skipped, even if that parent itself
                // moved.
                if (diff.SrcParentItemId == diff.DstParentItemId)
                    continue;

                // The search starts at the source parent rather than the item, so the item's own
                // move entry is not matched.
                DiffMoved movedParent = FindMovedParent(
                    diff.SrcParentItemId, movedByItem, srcParents);

                if (movedParent == null)
                    continue;

                diff.SetSourcePath(
                    ConvertToDstPath(diff.ItemId, diff.SrcPath, movedParent, srcParents));
            }
        }

        internal static void ConvertDeletesToDestinationPath(
            List<DiffChanged> deleted,
            Dictionary<object, DiffMoved> movedByItem,
            ParentItemCache srcParents)
        {
            // With no moves recorded, there is no ancestor to translate through.
            if (movedByItem.Count == 0)
                return;

            foreach (DiffChanged diff in deleted)
            {
                DiffMoved movedParent = FindMovedParent(
                    diff.ParentItemId, movedByItem, srcParents);

                if (movedParent == null)
                    continue;

                diff.SetPath(
                    ConvertToDstPath(diff.ItemId, diff.Path, movedParent, srcParents));
            }
        }

        static DiffMoved FindMovedParent(
            object itemId,
            Dictionary<object, DiffMoved> movedByItem,
            ParentItemCache srcParents)
        {
            // Climbs until GetParentItemId yields null; DiffTree sets the root's parent to null,
            // which ends the walk at the top of the source tree.
            while (itemId != null)
            {
                DiffMoved movedParent;
                if (movedByItem.TryGetValue(itemId, out movedParent))
                    return movedParent;

                itemId = srcParents.GetParentItemId(itemId);
            }

            return null;
        }

        static string ConvertToDstPath(
            object itemId,
            string path,
            DiffMoved movedParent,
            ParentItemCache srcParents)
        {
            return movedParent.DstPath + "/" +
                GetRelativePath(itemId, path, movedParent.RevInfo.ItemId, srcParents);
        }

        /// <summary>
        /// Keeps one trailing path component per parent between the item and the moved ancestor,
        /// plus one for the item itself. Scanning from the end, each '/' passed raises num, and the
        /// slash met when num equals that count marks the cut: for /a/b/c/f with one relative
        /// parent, the first slash sets num to 1 and the second returns c/f. Too few slashes throws
        /// NotSupportedException.
        /// </summary>
        static string GetRelativePath(
            object itemId,
            string path,
            long parentId,
            ParentItemCache srcParents)
        {
            IList<long> parentIds = srcParents.GetItemRelativeParents(
                itemId, parentId);

            int num = 0;

            for (int i = path.Length - 1; i >= 0; i--)
            {
                if (path[i] != '/')
                    continue;

                if (num == parentIds.Count)
                    return path.Substring(i + 1);

                num++;
            }

            // This should never happen
            throw new NotSupportedException(
                "Relative path cannot be found");
        }
    }
}
