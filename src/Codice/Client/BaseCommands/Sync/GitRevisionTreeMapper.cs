/*
 * Stores mappings between Plastic revision ids and Git SHAs by walking a checked-in Plastic tree
 * alongside its Git tree. The root is mapped to the Git tree's revision, and children are then
 * matched by name recursively, skipping reference and xlink nodes. A child with no Git counterpart
 * falls back to the reused-to-added map keyed by path. A Git directory that is a reference with no
 * loaded children is first expanded through the retriever. Two in-memory sets remember what this
 * instance has already saved, and storage caches are flushed after each full mapping.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.LogWrapper;

using CmRevisionInfo = Codice.CM.Common.RevisionInfo;
using CmTreeNode = Codice.CM.Common.Tree.TreeNode;
using CmXlinkTreeNode = Codice.CM.Common.Tree.XlinkTreeNode;
using ForeignTree = Codice.Foreign.TreeForeignNode;
using PartialCmTreeNode = Codice.CM.Common.Tree.Partial.ReferenceTreeNode;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitRevisionTreeMapper : GitChangesetPuller.ICommitTreeMapper
    {
        public GitRevisionTreeMapper(GitRevisionStorage revisionStorage)
        {
            mRevisionStorage = revisionStorage;
        }

        /// <summary>
        /// A Git child always wins. Otherwise the path is looked up in the reuse map; for example,
        /// "/src/a.txt" mapped to 42 returns the Git revision stored for 42. A missing map or key
        /// gives null, which MapRevision then discards.
        /// </summary>
        public static string GetRevisionMapping(
            ForeignTree foreignChild,
            string childPath,
            Dictionary<string, long> reusedToAddedRevs,
            GitRevisionStorage revisionStorage)
        {
            if (foreignChild != null)
                return foreignChild.Revision;

            if (reusedToAddedRevs == null)
                return null;

            if (!reusedToAddedRevs.TryGetValue(childPath, out long revId))
                return null;

            return revisionStorage.GetForeignRevision(revId);
        }

        void GitChangesetPuller.ICommitTreeMapper.MapTrees(
            string commit,
            CmTreeNode tree,
            ForeignTree foreignTree,
            Dictionary<string, long> reusedToAddedRevs,
            GitReferencesTreeRetriever gitReferencesTreeRetriever)
        {
            MapTrees(
                tree,
                foreignTree,
                reusedToAddedRevs,
                gitReferencesTreeRetriever);
        }

        public void MapTrees(
            CmTreeNode tree,
            ForeignTree foreignTree,
            Dictionary<string, long> reusedToAddedRevs,
            GitReferencesTreeRetriever gitReferencesTreeRetriever)
        {
            // A null or reference root maps nothing and does not flush. foreignTree is
            // dereferenced without a check, so callers must pass a loaded Git tree.
            if (tree == null || PartialCmTreeNode.IsReference(tree))
                return;

            MapRevision(tree.RevInfo.Id, foreignTree.Revision, "/");

            MapNodes(string.Empty, tree, foreignTree, reusedToAddedRevs, gitReferencesTreeRetriever);
            mRevisionStorage.FlushCaches();
        }

        /// <summary>
        /// Maps every given revision id to the same empty-tree SHA. This skips the path logging and
        /// the empty-revision check done by MapRevision.
        /// </summary>
        public void MapEmptyDirectories(List<long> revIds, string emptyTree)
        {
            if (revIds.Count == 0)
                return;

            foreach (long revId in revIds)
            {
                DoMapRevision(revId, emptyTree);
            }

            mRevisionStorage.FlushCaches();
        }

        /// <summary>
        /// Paths start from an empty string, so a root child named src gets "/src".
        /// </summary>
        void MapNodes(
            string path, CmTreeNode tree,
            ForeignTree foreignTree,
            Dictionary<string, long> reusedToAddedRevs,
            GitReferencesTreeRetriever gitReferencesTreeRetriever)
        {
            if (tree.ChildrenCount == 0)
                return;

            foreach (CmTreeNode child in tree.Children)
            {
                if (PartialCmTreeNode.IsReference(child) ||
                    CmXlinkTreeNode.IsXlinkNode(child))
                    continue;

                if (AlreadyExistsMapping(child, foreignTree, path))
                    continue;

                // The expanded Git tree replaces foreignTree for the rest of this loop, so later
                // siblings match against it and the expansion happens at most once per directory.
                // It is only attempted when the child's revision is not yet mapped in storage.
                if (gitReferencesTreeRetriever != null &&
                    IsGitDirReferenceWithoutContent(foreignTree) &&
                    !IsRevisionAlreadyMapped(child.RevInfo, mRevisionStorage))
                {
                    ForeignTree referenceTree = foreignTree;
                    foreignTree = gitReferencesTreeRetriever.GetGitDirectoryReferenceWithContent(foreignTree);

                    if (foreignTree == null)
                        mLog.DebugFormat("The foreign tree of {0} - {1} was not found.",
                            referenceTree.Revision, path);
                }

                // When no Git directory is available, every child falls back to the reuse map.
                // Recursion then continues with a null Git tree.
                ForeignTree foreignChild = foreignTree == null ?
                    null : foreignTree.GetChildByName(child.Name);

                string childPath = path + "/" + child.Name;

                string gitRev = GetRevisionMapping(
                    foreignChild, childPath, reusedToAddedRevs, mRevisionStorage);

                MapRevision(child.RevInfo.Id, gitRev, childPath);

                if (child.HasChildren)
                    MapNodes(childPath, child, foreignChild, reusedToAddedRevs, gitReferencesTreeRetriever);
            }
        }

        /// <summary>
        /// Empty or NO_REVISION values are logged and not saved.
        /// </summary>
        void MapRevision(long revId, string revision, string path)
        {
            if (ForeignRevision.IsNullOrEmpty(revision))
            {
                mLog.DebugFormat("Mapping {0}:{1} - {2} discarded - no git revision found.",
                    revId, revision, path);
                return;
            }

            DoMapRevision(revId, revision);

            mLog.DebugFormat("Mapping {0}:{1} - {2} saved.",
                revId, revision, path);
        }

        void DoMapRevision(long revId, string revision)
        {
            mRevIdsMapped.Add(revId);
            mGitShasMapped.Add(revision);

            mRevisionStorage.SaveRevisionMapping(revId, revision);
        }

        /// <summary>
        /// True when this instance already mapped the child's revision id and either no Git child
        /// is found or its SHA was also mapped. The two sets are checked independently, not as a
        /// pair. A reference Git tree is not searched, so its child counts as absent.
        /// </summary>
        bool AlreadyExistsMapping(CmTreeNode childNode, ForeignTree foreignTree, string path)
        {
            ForeignTree foreignChild = null;

            if (foreignTree != null && !foreignTree.IsReference)
                foreignChild = foreignTree.GetChildByName(childNode.Name);

            if (!mRevIdsMapped.Contains(childNode.RevInfo.Id))
                return false;

            if (foreignChild != null && !mGitShasMapped.Contains(foreignChild.Revision))
                return false;

            mLog.DebugFormat("Mapping {0}:{1} - {2} already exists.",
                childNode.RevInfo.Id,
                foreignChild == null ? string.Empty : foreignChild.Revision,
                path + "/" + childNode.Name);

            return true;
        }

        /// <summary>
        /// Storage reports NO_REVISION for ids without a Git mapping.
        /// </summary>
        static bool IsRevisionAlreadyMapped(CmRevisionInfo revInfo, GitRevisionStorage revisionStorage)
        {
            return revInfo != null &&
                revisionStorage.GetForeignRevision(revInfo.Id) != ForeignRevision.NO_REVISION;
        }

        static bool IsGitDirReferenceWithoutContent(ForeignTree foreignTree)
        {
            return foreignTree != null && foreignTree.IsReference && foreignTree.ChildrenCount == 0;
        }

        readonly GitRevisionStorage mRevisionStorage;
        /// <summary>
        /// Both sets live as long as the mapper, so deduplication spans every commit mapped through
        /// this instance.
        /// </summary>
        readonly HashSet<long> mRevIdsMapped = new HashSet<long>();
        readonly HashSet<string> mGitShasMapped = new HashSet<string>();

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
