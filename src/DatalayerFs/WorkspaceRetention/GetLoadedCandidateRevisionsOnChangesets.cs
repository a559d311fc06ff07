/*
 * Finds which of a set of candidate revision ids can still be reached from the root directory of
 * any changeset being kept, walking each root's directory tree breadth first. Get prepares the
 * data sources: the repository's in-memory tree cache, which may be missing, and a child-item
 * index that maps a directory revision id to the disk position of its children list. If the shared
 * cache has no such index, Get builds and loads a private one. One set of processed directory
 * revision ids is shared by every changeset, so a subtree that several kept changesets have in
 * common is walked only once.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using System.Collections.Generic;

using DatalayerFs.Caches;
using DatalayerFs.Caches.Loaders;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Tree;

namespace DatalayerFs.WorkspaceRetention
{
    internal static class GetLoadedCandidateRevisionsOnChangesets
    {
        /// <summary>
        /// Compared with the cached node's RevInfo.Type to decide whether a child of the in-memory
        /// tree is a directory that can be descended into.
        /// </summary>
        const int DIRECTORY_REVISION_TYPE = 0;

        /// <summary>
        /// Returns the candidate revision ids found in the trees of the given changesets; on
        /// cancellation it returns what was found so far, so the caller must check the token before
        /// trusting the result.
        /// </summary>
        internal static HashSet<int> Get(
            uint orgId,
            RepId workspaceRepId,
            List<ChangesetRow> csetsToKeepFromNewerToOlder,
            HashSet<int> candidateRevIds,
            TreeCache treeCache,
            ChildItemIndexCache childItemIndexCache,
            StorageFiles storageFiles,
            System.Threading.CancellationToken cancellationToken)
        {
            // Shared with the per-changeset walk, which adds every directory it visits; this is
            // what lets later changesets skip directories an earlier one already covered.
            HashSet<int> revIdsProcessedByChangeset = new();
            HashSet<int> loadedCandidateRevIds = new();

            RepositoryTreeCache repTreeCache = null;
            // repTreeCache stays null when no tree cache is given or it has nothing for this
            // repository; the walk then uses only the disk index.
            treeCache?.TryGetRepositoryTreeCacheToUpdate(orgId, workspaceRepId, out repTreeCache);

            ThreadSafeCache<int, long> repChildrenIndex = childItemIndexCache?.GetRepositoryCache(orgId, workspaceRepId);

            if (repChildrenIndex == null)
            {
                repChildrenIndex = ThreadSafeCache<int, long>.Build(
                    new RepositoryCacheInitializationLoader<int, long>(orgId, workspaceRepId, new ChildItemIndexLoader(storageFiles)));
                // A freshly built cache must be loaded here, or every TryGet on it would miss and
                // only the root revisions would be checked.
                repChildrenIndex.UpdateContentIfNeeded();
            }

            IMemoryMappedStorageFile childrenFile = storageFiles.GetRepositoryChildItemDataFile(orgId, workspaceRepId);

            RepositoryTreeCache.ThreadSafeNodeByRevIdCache repNodeByRevIdCache = repTreeCache?.GetNodeByRevIdCache();

            foreach (ChangesetRow cset in csetsToKeepFromNewerToOlder)
            {
                if (cancellationToken.IsCancellationRequested)
                    return loadedCandidateRevIds; // partial calculation abandoned

                // A root already reached, either as another changeset's root or as a subdirectory,
                // adds nothing new.
                if (revIdsProcessedByChangeset.Contains(cset.RootRevId))
                    continue;

                AddRevisionsLoadedOnChangeset(
                    cset.RootRevId,
                    candidateRevIds,
                    revIdsProcessedByChangeset,
                    loadedCandidateRevIds,
                    childrenFile,
                    repNodeByRevIdCache,
                    repChildrenIndex,
                    cancellationToken);
            }

            return loadedCandidateRevIds;
        }

        /// <summary>
        /// Breadth-first walk from one root directory that adds reached candidates to
        /// loadedCandidateRevIds and adds visited directories to processedDirRevIds; each directory
        /// is queued only after it has been added to that set, so it is read at most once.
        /// </summary>
        private static void AddRevisionsLoadedOnChangeset(
            int rootRevId,
            HashSet<int> candidateRevIds,
            HashSet<int> processedDirRevIds,
            HashSet<int> loadedCandidateRevIds,
            IMemoryMappedStorageFile childrenFile,
            RepositoryTreeCache.ThreadSafeNodeByRevIdCache repNodeByRevIdCache,
            ThreadSafeCache<int, long> repChildrenIndex,
            System.Threading.CancellationToken cancellationToken)
        {
            if (!processedDirRevIds.Add(rootRevId))
                return; // this folder and its children were already processed

            if (candidateRevIds.Contains(rootRevId))
                loadedCandidateRevIds.Add(rootRevId);

            Queue<int> dirRevIdsToProcess = new();
            dirRevIdsToProcess.Enqueue(rootRevId);

            using (ChildItemReader reader = ChildItemReader.Build(childrenFile))
            {
                while (dirRevIdsToProcess.Count > 0 && !cancellationToken.IsCancellationRequested)
                {
                    int dirRevId = dirRevIdsToProcess.Dequeue();

                    // When a directory is in the tree cache, its cached subtree is walked first; a
                    // cached node with no children ends the work for that directory, and its disk
                    // children are not read.
                    if (repNodeByRevIdCache != null && repNodeByRevIdCache.TryGetRevisionNode(dirRevId, out TreeNode dirTreeNode))
                    {
                        if (!dirTreeNode.HasChildren)
                            continue; // no children, nothing to do in this directory

                        // The cached walk marks subdirectories as processed, so the disk loop
                        // below still checks this directory's direct children but does not queue
                        // the subdirectories the cache already covered.
                        AddLoadedRevisionsFromCachedTree(dirTreeNode, candidateRevIds, processedDirRevIds, loadedCandidateRevIds, cancellationToken);
                    }

                    if (!repChildrenIndex.TryGet(dirRevId, out long diskIndex))
                        continue; // no directory index, nothing else to do in this directory

                    List<ChildItemRow> childrenItems = reader.ReadDirectoryChildren(diskIndex);

                    foreach (ChildItemRow childItem in childrenItems)
                    {
                        // Xlinked content is neither checked nor descended into.
                        if (childItem.ChildType == ChildType.Xlink)
                            continue; // skip xlinks

                        if (candidateRevIds.Contains(childItem.RevisionId))
                            loadedCandidateRevIds.Add(childItem.RevisionId);

                        // A directory is queued only the first time it is seen, so a directory
                        // reached by several paths is read once.
                        if ((childItem.ChildType == ChildType.Directory) &&
                            !processedDirRevIds.Contains(childItem.RevisionId) &&
                            processedDirRevIds.Add(childItem.RevisionId))
                            dirRevIdsToProcess.Enqueue(childItem.RevisionId);
                    }
                }
            }
        }

        /// <summary>
        /// Breadth-first walk of an in-memory subtree; children without RevInfo are ignored, and a
        /// directory whose id is already in processedDirRevIds is checked as a candidate but not
        /// descended into again.
        /// </summary>
        private static void AddLoadedRevisionsFromCachedTree(
            TreeNode dirTree,
            HashSet<int> candidateRevIds,
            HashSet<int> processedDirRevIds,
            HashSet<int> loadedCandidateRevIds,
            System.Threading.CancellationToken cancellationToken)
        {
            Queue<TreeNode> dirsToProcess = new();
            dirsToProcess.Enqueue(dirTree);

            while (dirsToProcess.Count > 0 && !cancellationToken.IsCancellationRequested)
            {
                TreeNode treeNode = dirsToProcess.Dequeue();

                foreach (TreeNode child in treeNode.Children)
                {
                    if (child.RevInfo == null)
                        continue;

                    if (candidateRevIds.Contains((int)child.RevInfo.Id))
                        loadedCandidateRevIds.Add((int)child.RevInfo.Id);

                    if ((int)child.RevInfo.Type != DIRECTORY_REVISION_TYPE)
                        continue;

                    if (!processedDirRevIds.Add((int)child.RevInfo.Id))
                        continue;

                    if (child.HasChildren)
                        dirsToProcess.Enqueue(child);
                }
            }
        }
    }
}
