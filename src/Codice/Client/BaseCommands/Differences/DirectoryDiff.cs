/*
 * Compares two directory listings and returns one ChildrenItemChange per added, removed, renamed,
 * permission-changed, revision-changed or xlink-retargeted child. Empty or null listings
 * short-circuit to all-added, all-removed or null. Otherwise GenerateChanges walks both arrays
 * together, pairing items through ChildItemItemIdComparer. It relies on both arrays already being
 * sorted in that comparer's order.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Differences
{
    public class DirectoryDiff
    {
        public static List<ChildrenItemChange> CalculateDirectoryChanges(
            ChildItem[] baseDir,
            ChildItem[] dir)
        {
            // When both listings are null or empty the result is null, not an empty list, so
            // callers must handle null.
            if (dir == null || dir.Length == 0)
            {
                if (baseDir == null || baseDir.Length == 0)
                    return null;
            }

            if (baseDir == null || baseDir.Length == 0)
                return GenerateAllAdded(dir);

            if (dir == null || dir.Length == 0)
                return GenerateAllRemoved(baseDir);

            return GenerateChanges(baseDir, dir);
        }

        static List<ChildrenItemChange> GenerateAllAdded(ChildItem[] dir)
        {
            List<ChildrenItemChange> changes = new List<ChildrenItemChange>();

            for (int i = 0; i < dir.Length; i++)
            {
                changes.Add(new ChildrenItemChange(
                    dir[i], ChildrenItemChangeType.Added));
            }

            return changes;
        }

        static List<ChildrenItemChange> GenerateAllRemoved(ChildItem[] baseDir)
        {
            List<ChildrenItemChange> changes = new List<ChildrenItemChange>();

            for (int i = 0; i < baseDir.Length; i++)
            {
                changes.Add(new ChildrenItemChange(
                    baseDir[i], ChildrenItemChangeType.Removed));
            }

            return changes;
        }

        /// <summary>
        /// Two-pointer merge: the item that ranks lower is reported on its own, and items that
        /// compare equal are treated as the same child in both revisions.
        /// </summary>
        static List<ChildrenItemChange> GenerateChanges(ChildItem[] baseDir, ChildItem[] dir)
        {
            List<ChildrenItemChange> changes = new List<ChildrenItemChange>();

            ChildItemItemIdComparer comparer = new ChildItemItemIdComparer();

            int i = 0;
            int j = 0;

            // do-while is used because CalculateDirectoryChanges has already checked that both
            // arrays have at least one item.
            do
            {
                ChildItem dirBase = baseDir[i];
                ChildItem dirChild = dir[j];

                // Example: if the comparer ranks base item p before new item q, p is reported
                // Removed and only i advances; if q ranks first it is Added and only j advances.
                int isEq = comparer.Compare(dirBase, dirChild);
                if (isEq < 0)
                {
                    changes.Add(new ChildrenItemChange(
                        dirBase, ChildrenItemChangeType.Removed));

                    i++;
                    continue;
                }

                if (isEq > 0)
                {
                    changes.Add(new ChildrenItemChange(
                        dirChild, ChildrenItemChangeType.Added));
                    j++;
                    continue;
                }

                // A matched pair yields at most one change, checked in priority order: rename,
                // then protection, then revision id or xlink target; a renamed item whose content
                // also changed is reported only as Renamed.
                i++;
                j++;

                if (!dirBase.Name.Equals(dirChild.Name))
                {
                    changes.Add(new ChildrenItemChange(
                        dirChild, ChildrenItemChangeType.Renamed));
                    continue;
                }

                if (dirBase.ItemFSProtection != dirChild.ItemFSProtection)
                {
                    changes.Add(new ChildrenItemChange(
                        dirChild, ChildrenItemChangeType.ModifiedFilePerm));
                    continue;
                }

                // Ordinary children are compared by file revision id, and an unchanged pair
                // produces no change.
                if (!ChildXlink.IsChildXlinkInfo(dirBase))
                {
                    if (dirBase.FileRevisionId != dirChild.FileRevisionId)
                    {
                        changes.Add(new ChildrenItemChange(
                            dirChild, ChildrenItemChangeType.ModifiedRevisionId));
                    }

                    continue;
                }

                // Xlink children are compared by their xlink targets instead of revision ids.
                if (XlinkChangedChecker.IsChanged(
                    ChildXlink.GetXlink(dirBase),
                    ChildXlink.GetXlink(dirChild)))
                {
                    changes.Add(new ChildrenItemChange(
                        dirChild, ChildrenItemChangeType.ModifiedXlinkTarget));
                    continue;
                }
            } while (i < baseDir.Length && j < dir.Length);

            // Once one array is used up, whatever is left in the new listing is Added and whatever
            // is left in the base listing is Removed, and these come after the merged changes.
            while (j < dir.Length)
            {
                changes.Add(new ChildrenItemChange(
                    dir[j], ChildrenItemChangeType.Added));

                j++;
            }

            while (i < baseDir.Length)
            {
                changes.Add(new ChildrenItemChange(
                    baseDir[i], ChildrenItemChangeType.Removed));

                i++;
            }

            return changes;
        }
    }
}
