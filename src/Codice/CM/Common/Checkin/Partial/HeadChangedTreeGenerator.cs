/*
 * Builds a head changed tree: the head tree converted to changed nodes, with the workspace's
 * checkin differences applied and then cleaned. TryGenerateHeadChangedTree converts the tree and
 * calls TryApplyDifferences. That method collects conflicts while ApplyDifferences walks the
 * differences tree one mount at a time, recursing into child mounts at the head path where their
 * xlink sits. Conflicts either abort with CheckinConflictsException or, when errors are ignored,
 * are recorded into ignoredErrors and ignoredChanges, and the method returns false with no tree. A
 * null or empty differences tree succeeds with no tree.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

using Codice.CM.Common.Checkin.Partial.TreeOperations;
using Codice.CM.Common.Checkin.Partial.DifferencesApplier;

namespace Codice.CM.Common.Checkin.Partial
{
    public static class HeadChangedTreeGenerator
    {
        public static bool TryGenerateHeadChangedTree<T>(
            TreeNode headTree,
            CheckinDifferencesTree diffTree,
            AddedDirsLoadedFromHead reusedDirs,
            bool bSkipWarnings,
            IgnoredChanges ignoredChanges,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            CheckinChangesFinder<T> localChgFinder,
            StringComparison pathComparison,
            out T headChgTree)

            where T : WorkspaceTreeChangedNode, new()
        {
            // With nothing to check in, the result is success with a default tree, and headTree is
            // not examined.
            if (diffTree == null || diffTree.IsEmpty)
            {
                headChgTree = default(T);
                return true;
            }

            if (headTree == null)
                throw new System.NotSupportedException("Head tree cannot be null");

            // Differences are applied to the converted tree, and cleaning runs only if no conflict
            // was found.
            headChgTree = WorkspaceChangedNodeConverter<T>.BuildTreeChangedNode(headTree);

            bool result = TryApplyDifferences(
                headChgTree,
                diffTree,
                reusedDirs,
                localChgFinder,
                bSkipWarnings,
                ignoredChanges,
                bIgnoreErrors,
                ignoredErrors,
                pathComparison);

            if (!result)
            {
                headChgTree = default(T);
                return false;
            }

            // Cleaning can return default(T) when no node carries a needed change, so success can
            // still come with a null tree.
            headChgTree = HeadChangedTreeCleaner.CleanHeadChangedTree(headChgTree);
            return true;
        }

        static bool TryApplyDifferences<T>(
            T headChgTree,
            CheckinDifferencesTree diffTree,
            AddedDirsLoadedFromHead reusedDirs,
            CheckinChangesFinder<T> localChgFinder,
            bool bSkipWarnings,
            IgnoredChanges ignoredChanges,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            StringComparison pathComparison)

            where T : WorkspaceTreeChangedNode, new()
        {
            // File conflicts are only gathered to be passed to CheckinConflictsException.
            List<CheckinConflict> conflicts = new List<CheckinConflict>();
            List<Codice.CM.Common.Partial.GluonFileConflict> fileConflicts = new List<Codice.CM.Common.Partial.GluonFileConflict>();

            ApplyDifferences(
                diffTree.Mount,
                headChgTree,
                diffTree,
                conflicts,
                fileConflicts,
                reusedDirs,
                localChgFinder,
                bSkipWarnings,
                pathComparison);

            if (conflicts.Count == 0)
                return true;

            // Without bIgnoreErrors, all conflicts are thrown together in one exception, along
            // with the file conflicts.
            if (!bIgnoreErrors)
                throw new CheckinConflictsException(conflicts, fileConflicts);

            foreach (CheckinConflict conflict in conflicts)
            {
                // Each conflict is recorded with the cm path of its local change and its
                // description, and its item is marked as ignored for the conflict's mount.
                ignoredErrors.Add(new ItemError(
                    localChgFinder.GetChangeCmPath(conflict.Mount.Id, conflict.ItemId),
                    new Exception(conflict.Description)));

                ignoredChanges.AddIgnoredItem(conflict.Mount.Id, conflict.ItemId);
            }

            // False makes the public method return no tree, even though differences may already
            // have been partly applied.
            return false;
        }

        static void ApplyDifferences<T>(
            MountPointWithPath headMount,
            T headMountChgTree,
            CheckinDifferencesTree diffTree,
            IList<CheckinConflict> conflicts,
            List<Codice.CM.Common.Partial.GluonFileConflict> fileConflicts,
            AddedDirsLoadedFromHead reusedDirs,
            CheckinChangesFinder<T> localChgFinder,
            bool bSkipWarnings,
            StringComparison pathComparison)

            where T : WorkspaceTreeChangedNode, new()
        {
            // Reused added directories are looked up for this mount only, so the finder and tree
            // operations cover just this mount's subtree.
            MountAddedDirsLoadedFromHead mountReusedDirs = reusedDirs.GetMountAddedDirsLoadedFromHead(headMount.Id);

            HeadNodeCachedFinder headNodeFinder = new HeadNodeCachedFinder(headMountChgTree, mountReusedDirs, pathComparison);

            WorkspaceChangedTreeOperations<T> headChgMountTreeOps = new WorkspaceChangedTreeOperations<T>(
                headMountChgTree, headNodeFinder, pathComparison);

            if (diffTree.HasDifferences)
            {
                //do not apply differences if there's nothing
                MountDifferencesApplier<T>.ApplyDifferences(
                    diffTree, conflicts, fileConflicts, headNodeFinder, localChgFinder,
                    headChgMountTreeOps, mountReusedDirs, bSkipWarnings, pathComparison);
            }

            if (!diffTree.HasChildren)
                return;

            foreach (CheckinDifferencesTree differences in diffTree.Children)
            {
                string subTreeMountPath = differences.Mount.MountPath;
                MountPointWithPath childMount = differences.Mount;

                // The child mount's path is turned into a cm path relative to this mount's head
                // tree. It is then checked to be the node whose item id equals the child mount's
                // id.
                string subTreeMountHeadCmPath = headMount.GetRelativeCmPath(childMount.MountPath);

                if (headNodeFinder.IsValidPathForItem(subTreeMountHeadCmPath, childMount.Id.Id))
                {
                    ApplyDifferences(
                        childMount,
                        headChgMountTreeOps.GetXlinkSubTree(subTreeMountHeadCmPath, subTreeMountPath),
                        differences,
                        conflicts,
                        fileConflicts,
                        reusedDirs,
                        localChgFinder,
                        bSkipWarnings,
                        pathComparison);
                    continue;
                }

                //if the cm path is not pointing to the item then we should find the item cm path in the head tree
                //and apply differences there
                subTreeMountHeadCmPath = headNodeFinder.GetItemPath(childMount.Id.Id);

                //if the item cannot be found it's new -> it does not exist in head
                if (string.IsNullOrEmpty(subTreeMountHeadCmPath))
                {
                    // A default subtree is passed, so the child mount's differences are applied
                    // with no head nodes under them.
                    ApplyDifferences(
                        childMount,
                        default(T),
                        differences,
                        conflicts,
                        fileConflicts,
                        reusedDirs,
                        localChgFinder,
                        bSkipWarnings,
                        pathComparison);
                    continue;
                }

                //item not existing in head but cm path overlapping other item
                childMount = new MountPointWithPath(
                    childMount.Id,
                    childMount.RepSpec,
                    headMount.GetFullCmPath(subTreeMountHeadCmPath));

                // The mount is rebuilt with the same id and repository spec but with the full cm
                // path where its item lives in head, and differences are applied to the xlink
                // subtree at that path.
                ApplyDifferences(
                    childMount,
                    headChgMountTreeOps.GetXlinkSubTree(subTreeMountHeadCmPath, subTreeMountPath),
                    differences,
                    conflicts,
                    fileConflicts,
                    reusedDirs,
                    localChgFinder,
                    bSkipWarnings,
                    pathComparison);
            }
        }
    }
}
