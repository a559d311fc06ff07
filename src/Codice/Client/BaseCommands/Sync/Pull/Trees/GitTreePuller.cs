/*
 * Pulls one git commit's tree onto plastic by comparing it with the parent changeset's tree.
 * PullGitTree runs the steps in a fixed order. First, TreeDiffer builds the change tree, giving
 * new nodes provisional revisions. The matchers then work on that change tree, ResolveAddedNodes
 * decides which added nodes become copies of revisions already pulled, and the downloader fetches
 * what it was asked for. Finally, ServerTreeBuilder applies the change tree to the parent's tree.
 * Along the way, TreeDiffer's two maps are shared: the git revision of each change node, and the
 * plastic subtrees seen, keyed by revision id.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Foreign;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    /// <summary>
    /// Works out what a git commit changes on top of the plastic tree of its parent: the change
    /// tree to check in (added, changed, deleted, moved and copied items) and the whole tree the
    /// new changeset will have.
    /// </summary>
    public static class GitTreePuller
    {
        public class PlasticTrees
        {
            /// <summary>
            /// The tree of the new changeset; the parent's tree when nothing changed, null when
            /// there was nothing to compare.
            /// </summary>
            public TreeNode ServerTree;

            /// <summary>
            /// Null when the commit changes nothing.
            /// </summary>
            public TreeChangedNode ChgTree;
        }

        public class Result
        {
            public PlasticTrees PlasticTrees = new PlasticTrees();

            /// <summary>
            /// For items copied from a revision already pulled, the path ("/dir/file") of each
            /// copied node and its descendants, with the revision id it was copied from.
            /// </summary>
            public Dictionary<string, long> ReusedToAddedRevisions = new Dictionary<string, long>();
        }

        public static Result PullGitTree(
            TreeForeignNode gitTree,
            TreeNode plasticParentTree,
            IList<long> mergeSourceCsets,
            DiffOptions diffOptions,
            IRevisionTranslator revisionTranslator,
            IPlasticCachedDownloader plasticCachedDownloader,
            IGitCachedDataPuller gitCachedPuller,
            GitXlinkTranslator xlinkTranslator,
            GitReferencesTreeRetriever gitReferencesTreeRetriever,
            TreeLoader treeLoader)
        {
            Result result = new Result();

            // When either input is missing, both trees in the result stay null.
            if (gitTree == null || plasticParentTree == null)
                return result;

            TreeDiffer differ = new TreeDiffer(
                revisionTranslator,
                plasticCachedDownloader,
                gitCachedPuller,
                gitReferencesTreeRetriever);

            // The root of the change tree stands for the parent's root directory, with its
            // revision and Normal status. The diff hangs its children on it.
            TreeChangedNode chgTree = new TreeChangedNode(
                plasticParentTree.Name, plasticParentTree.RevInfo, TreeNodeStatus.Normal);
            chgTree.ItemFSProtection = plasticParentTree.ItemFSProtection;
            // The checkin reads the root's check-in data.
            chgTree.CheckinData = new CheckinItemData();
            chgTree.CheckinData.Type = EnumRevisionType.enDirectory;

            // Nothing differs: the new changeset keeps the parent's tree, and ChgTree stays null.
            if (!differ.DiffDirectory(gitTree, plasticParentTree, chgTree))
            {
                result.PlasticTrees.ServerTree = plasticParentTree;
                return result;
            }

            // The converter gets the differ's own dictionary of change node to git revision, not a
            // copy.
            PlasticNodeConverter converter = new PlasticNodeConverter(
                revisionTranslator, differ.GitRevisionByChgNode);

            MatchMovesAndCopies(
                chgTree,
                plasticParentTree,
                LoadMergeSourceTrees(mergeSourceCsets, treeLoader),
                diffOptions,
                revisionTranslator,
                plasticCachedDownloader,
                converter,
                differ.GitRevisionByChgNode);

            // Must follow the matchers, which still see added nodes with their provisional
            // revisions. Only after that are ids of -1 cleared and reused revisions turned into
            // copies. The root path is empty, so paths read '/dir/file'.
            differ.ResolveAddedNodes(chgTree, string.Empty, result.ReusedToAddedRevisions);

            // Called once, after the diff and every matcher have used the downloader.
            plasticCachedDownloader.DownloadAll();

            result.PlasticTrees.ChgTree = chgTree;
            // Built last, from the resolved change tree and the plastic subtrees the differ
            // registered.
            result.PlasticTrees.ServerTree = ServerTreeBuilder.Build(
                plasticParentTree, chgTree, differ.PlasticTreesByRevId);

            return result;
        }

        static void MatchMovesAndCopies(
            TreeChangedNode chgTree,
            TreeNode plasticParentTree,
            IList<TreeNode> mergeSourceTrees,
            DiffOptions diffOptions,
            IRevisionTranslator revisionTranslator,
            IPlasticCachedDownloader plasticCachedDownloader,
            PlasticNodeConverter converter,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            // Merge-source matching runs only when at least one merge source tree was loaded. The
            // other matchers always run, in this order, on the same change tree.
            if (mergeSourceTrees.Count > 0)
            {
                PlasticLoadedItemsChecker loadedItemsChecker = new PlasticLoadedItemsChecker();
                // Every revision in the parent tree is registered with the checker before the
                // merge-source matcher runs.
                AddLoadedItems(plasticParentTree, loadedItemsChecker);

                MergeSourcesPathMatcher.MatchMergeSourcesByPath(
                    chgTree,
                    mergeSourceTrees,
                    converter,
                    loadedItemsChecker,
                    new GitSameRevisionChecker(plasticCachedDownloader),
                    gitRevisionByChgNode);

                MovedCopiedMatcher.MatchCopiedByItemId(chgTree, converter);
            }

            MovedSameGitRevisionMatcher.MatchAddedDirectoriesByGitRevision(
                chgTree, converter, revisionTranslator, gitRevisionByChgNode);

            MovedSameGitRevisionMatcher.MatchAddedFilesByGitRevision(
                chgTree, converter, revisionTranslator, gitRevisionByChgNode);

            MovedSimilarDirectoriesMatcher.MatchSimilarDirectories(
                chgTree, diffOptions.DirMatchingAllowedChangesPerUnit, converter);

            MovedSimilarFilesMatcher.MatchSimilarFiles(
                chgTree, diffOptions, converter, plasticCachedDownloader);
        }

        static IList<TreeNode> LoadMergeSourceTrees(IList<long> mergeSourceCsets, TreeLoader treeLoader)
        {
            List<TreeNode> result = new List<TreeNode>();
            // With no merge sources, the list is empty and the merge-source matchers are skipped.
            if (mergeSourceCsets == null)
                return result;

            foreach (long csetId in mergeSourceCsets)
            {
                TreeNode tree = treeLoader.LoadTree(csetId);
                // Changesets whose tree cannot be loaded are left out, so the list can be shorter
                // than the ids given.
                if (tree != null)
                    result.Add(tree);
            }

            return result;
        }

        static void AddLoadedItems(TreeNode tree, PlasticLoadedItemsChecker checker)
        {
            Stack<TreeNode> pending = new Stack<TreeNode>();
            pending.Push(tree);

            while (pending.Count > 0)
            {
                TreeNode node = pending.Pop();
                checker.AddLoadedItem(node.RevInfo);

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                    pending.Push(child);
            }
        }

        /// <summary>
        /// Compares git directories with plastic ones, level by level, and fills the change tree
        /// with the paths that differ. Added nodes carry a provisional revision (id -1, or the
        /// revision an already pulled git object maps to) while the matchers run.
        /// </summary>
        class TreeDiffer
        {
            /// <summary>
            /// Keyed by reference, so each change node has its own entry even if another node
            /// compares equal. It is filled for every changed and added node the differ builds.
            /// </summary>
            internal readonly Dictionary<TreeChangedNode, string> GitRevisionByChgNode =
                new Dictionary<TreeChangedNode, string>(TreeChangedNodeReferenceComparer.Default);

            /// <summary>
            /// Holds the plastic nodes seen during the diff (directories compared, deleted
            /// subtrees, and revisions reused for added nodes), keyed by revision id. A later node
            /// with the same id replaces the earlier one.
            /// </summary>
            internal readonly Dictionary<long, TreeNode> PlasticTreesByRevId =
                new Dictionary<long, TreeNode>();

            internal TreeDiffer(
                IRevisionTranslator revisionTranslator,
                IPlasticCachedDownloader plasticCachedDownloader,
                IGitCachedDataPuller gitCachedPuller,
                GitReferencesTreeRetriever gitReferencesTreeRetriever)
            {
                mRevisionTranslator = revisionTranslator;
                mPlasticDownloader = plasticCachedDownloader;
                mGitPuller = gitCachedPuller;
                mReferencesRetriever = gitReferencesTreeRetriever;
            }

            /// <summary>
            /// True when something under the directory changed; the changes hang from chgDir.
            /// </summary>
            internal bool DiffDirectory(TreeForeignNode gitDir, TreeNode plasticDir, TreeChangedNode chgDir)
            {
                // Registered before the comparison, so a change node that later carries this
                // directory's revision can find its subtree by id.
                RegisterPlasticTree(plasticDir);

                // A bare reference gets its children first; GetWithContent throws if it can't
                // provide them.
                gitDir = GetWithContent(gitDir);

                // Names are compared ordinally, so 'Readme' and 'README' are different entries.
                Dictionary<string, TreeForeignNode> gitChildren = new Dictionary<string, TreeForeignNode>(StringComparer.Ordinal);
                if (gitDir.ChildrenCount > 0)
                {
                    foreach (TreeForeignNode gitChild in gitDir.Children)
                        gitChildren[gitChild.Name] = gitChild;
                }

                bool bChanged = false;
                HashSet<string> plasticNames = new HashSet<string>(StringComparer.Ordinal);

                if (plasticDir.HasChildren)
                {
                    foreach (TreeNode plasticChild in plasticDir.Children)
                    {
                        plasticNames.Add(plasticChild.Name);

                        TreeForeignNode gitChild;
                        gitChildren.TryGetValue(plasticChild.Name, out gitChild);

                        // A plastic xlink is never deleted or changed here, whatever git holds at
                        // that name.
                        if (XlinkTreeNode.IsXlinkNode(plasticChild))
                        {
                            // Submodules are kept as the xlinks they already are.
                            if (gitChild == null || !gitChild.IsLink)
                                mLog.WarnFormat("The xlink '{0}' is kept, git holds no submodule there", plasticChild.Name);
                            continue;
                        }

                        // A plastic item with no git entry of that name is deleted, and so is one
                        // where git now has a submodule. The submodule is not added either,
                        // because the second loop skips names that plastic has.
                        if (gitChild == null || gitChild.IsLink)
                        {
                            AddDeleted(plasticChild, chgDir);
                            bChanged = true;
                            continue;
                        }

                        // Same mode, and the plastic revision maps back to the same git object:
                        // there is nothing to record, and the subtree is not walked.
                        if (IsSameNode(gitChild, plasticChild))
                            continue;

                        bool bGitIsDirectory = gitChild.IsDirectory;
                        // A file that turned into a directory, or the other way round, becomes a
                        // delete plus an add rather than a change.
                        if (bGitIsDirectory != plasticChild.IsDirectory())
                        {
                            AddDeleted(plasticChild, chgDir);
                            AddAdded(gitChild, chgDir);
                            bChanged = true;
                            continue;
                        }

                        if (bGitIsDirectory)
                        {
                            TreeChangedNode chgChild = new TreeChangedNode(
                                plasticChild.Name, plasticChild.RevInfo, TreeNodeStatus.Normal);
                            chgChild.ItemFSProtection = plasticChild.ItemFSProtection;

                            // A subdirectory's change node is attached only when something under
                            // it changed, which keeps unchanged directories out of the change
                            // tree.
                            if (!DiffDirectory(gitChild, plasticChild, chgChild))
                                continue;

                            chgDir.AddChildWithoutChecks(chgChild);
                            bChanged = true;
                            continue;
                        }

                        AddChanged(gitChild, plasticChild, chgDir);
                        bChanged = true;
                    }
                }

                // Second pass: git entries that plastic doesn't have become additions.
                if (gitDir.ChildrenCount > 0)
                {
                    foreach (TreeForeignNode gitChild in gitDir.Children)
                    {
                        if (plasticNames.Contains(gitChild.Name))
                            continue;

                        if (gitChild.IsLink)
                        {
                            mLog.WarnFormat("The git submodule '{0}' ({1}) is not pulled",
                                gitChild.Name, gitChild.Revision);
                            continue;
                        }

                        AddAdded(gitChild, chgDir);
                        bChanged = true;
                    }
                }

                return bChanged;
            }

            /// <summary>
            /// After matching: the added nodes that map to an already pulled revision become
            /// copies of it, and the rest lose their provisional revision, the checkin gives them
            /// one.
            /// </summary>
            internal void ResolveAddedNodes(
                TreeChangedNode chgNode, string path, Dictionary<string, long> reusedToAddedRevs)
            {
                if (!chgNode.HasChildren)
                    return;

                foreach (TreeChangedNode child in chgNode.Children)
                {
                    string childPath = path + "/" + child.Name;

                    // An added node carries either the provisional id -1 or the id of a revision
                    // already pulled. Added nodes with no revision, and all other nodes, are only
                    // walked.
                    if (child.Added && child.RevInfo != null)
                    {
                        if (child.RevInfo.Id == -1)
                        {
                            // Cleared so that the checkin assigns a revision; the node's children
                            // are still resolved below.
                            child.UpdateRevisionInfo(null);
                        }
                        else
                        {
                            // A reused revision becomes a copy, so nothing is left to check in for
                            // it.
                            child.Status = TreeNodeStatus.Copied;
                            child.CheckinData = null;
                            child.CheckedOut = false;

                            TreeNode copiedTree;
                            PlasticTreesByRevId.TryGetValue(child.RevInfo.Id, out copiedTree);
                            // The copied subtree's paths and revisions are recorded, then the
                            // node's own path. For example, a copy at '/lib' of a tree holding
                            // 'a.c' adds '/lib/a.c' and '/lib'. The node has no change children,
                            // so it is not walked.
                            AddReusedRevisions(copiedTree, childPath, reusedToAddedRevs);
                            reusedToAddedRevs[childPath] = child.RevInfo.Id;
                            continue;
                        }
                    }

                    ResolveAddedNodes(child, childPath, reusedToAddedRevs);
                }
            }

            static void AddReusedRevisions(
                TreeNode tree, string path, Dictionary<string, long> reusedToAddedRevs)
            {
                if (tree == null || !tree.HasChildren)
                    return;

                foreach (TreeNode child in tree.Children)
                {
                    // A child without a revision is skipped together with its whole subtree.
                    if (child.RevInfo == null)
                        continue;

                    string childPath = path + "/" + child.Name;
                    reusedToAddedRevs[childPath] = child.RevInfo.Id;
                    AddReusedRevisions(child, childPath, reusedToAddedRevs);
                }
            }

            bool IsSameNode(TreeForeignNode gitNode, TreeNode plasticNode)
            {
                // Without a revision the node cannot be matched to a git object, so it always
                // counts as different.
                if (plasticNode.RevInfo == null)
                    return false;

                // A change of mode, such as a file becoming executable, makes the node differ even
                // when the object id is the same.
                if (ForeignTreeBuilder.GetForeignMode(plasticNode) != gitNode.Type)
                    return false;

                string foreignRevision = mRevisionTranslator.GetForeignRevision(plasticNode.RevInfo.Id);
                return foreignRevision == gitNode.Revision;
            }

            void AddDeleted(TreeNode plasticNode, TreeChangedNode chgDir)
            {
                // The parent change directory is marked checked out whenever a child is added to
                // or deleted from it.
                chgDir.CheckedOut = true;
                chgDir.AddChildWithoutChecks(BuildDeleted(plasticNode));
            }

            TreeChangedNode BuildDeleted(TreeNode plasticNode)
            {
                // Registered by revision id, as are its descendants through the recursion, so a
                // later change node carrying the same revision can take this subtree as its base.
                RegisterPlasticTree(plasticNode);

                TreeChangedNode result = new TreeChangedNode(
                    plasticNode.Name, plasticNode.RevInfo, TreeNodeStatus.Deleted);
                result.ItemFSProtection = plasticNode.ItemFSProtection;

                if (!plasticNode.HasChildren)
                    return result;

                foreach (TreeNode child in plasticNode.Children)
                {
                    // Xlinks under a deleted directory get no deleted node of their own.
                    if (XlinkTreeNode.IsXlinkNode(child))
                        continue;

                    result.AddChildWithoutChecks(BuildDeleted(child));
                }

                return result;
            }

            void AddChanged(TreeForeignNode gitNode, TreeNode plasticNode, TreeChangedNode chgDir)
            {
                TreeChangedNode result = new TreeChangedNode(
                    plasticNode.Name, plasticNode.RevInfo, TreeNodeStatus.Normal);
                // A changed file keeps its plastic revision and item, and is checked out with the
                // git content as its check-in data. Its protection is the one computed for that
                // data.
                result.CheckedOut = true;
                result.CheckinData = BuildFileData(gitNode);
                result.ItemFSProtection = result.CheckinData.ItemFSProtection;

                GitRevisionByChgNode[result] = gitNode.Revision;
                chgDir.AddChildWithoutChecks(result);
            }

            void AddAdded(TreeForeignNode gitNode, TreeChangedNode chgDir)
            {
                chgDir.CheckedOut = true;
                chgDir.AddChildWithoutChecks(BuildAdded(gitNode));
            }

            TreeChangedNode BuildAdded(TreeForeignNode gitNode)
            {
                // A git reference that was pulled before is reused instead of being built again.
                // One that was never pulled falls through and is built from its content.
                if (gitNode.IsReference)
                {
                    TreeNode existing = mReferencesRetriever.GetPlasticTreeNode(gitNode.Revision);
                    if (existing != null && existing.RevInfo != null)
                        return BuildReusedAdded(gitNode, existing);
                }

                TreeChangedNode result;

                if (gitNode.IsDirectory)
                {
                    result = new TreeChangedNode(
                        gitNode.Name, NewRevision(EnumRevisionType.enDirectory, 0), TreeNodeStatus.Added);
                    result.CheckinData = new CheckinItemData();
                    result.CheckinData.Type = EnumRevisionType.enDirectory;
                    result.CheckedOut = true;

                    TreeForeignNode withContent = GetWithContent(gitNode);
                    if (withContent.ChildrenCount > 0)
                    {
                        foreach (TreeForeignNode gitChild in withContent.Children)
                        {
                            // Submodules inside an added directory are not added.
                            if (gitChild.IsLink)
                                continue;

                            result.AddChildWithoutChecks(BuildAdded(gitChild));
                        }
                    }
                }
                else
                {
                    CheckinItemData data = BuildFileData(gitNode);
                    result = new TreeChangedNode(
                        gitNode.Name, NewRevision(data.Type, data.Size), TreeNodeStatus.Added);
                    result.CheckinData = data;
                    result.ItemFSProtection = data.ItemFSProtection;
                    result.CheckedOut = true;
                }

                // Recorded for every added node, including each child of an added directory.
                GitRevisionByChgNode[result] = gitNode.Revision;
                return result;
            }

            TreeChangedNode BuildReusedAdded(TreeForeignNode gitNode, TreeNode existing)
            {
                RegisterPlasticTree(existing);

                // The status is Added but the revision id is real, so ResolveAddedNodes later
                // turns this node into a copy of that revision. No children are built here;
                // ServerTreeBuilder takes the subtree from the registered plastic tree.
                TreeChangedNode result = new TreeChangedNode(
                    gitNode.Name, existing.RevInfo, TreeNodeStatus.Added);
                result.ItemFSProtection = GetFsProtection(gitNode);

                // The check-in data mirrors the existing revision's type, size and hash, with the
                // git mode as its protection.
                result.CheckinData = new CheckinItemData();
                result.CheckinData.Type = existing.RevInfo.Type;
                result.CheckinData.Size = existing.RevInfo.Size;
                result.CheckinData.Hash = existing.RevInfo.Hash;
                result.CheckinData.ItemFSProtection = result.ItemFSProtection;

                GitRevisionByChgNode[result] = gitNode.Revision;
                return result;
            }

            /// <summary>
            /// New content comes from the git package; a git object already pulled is read back
            /// from the plastic revision it was pulled into.
            /// </summary>
            CheckinItemData BuildFileData(TreeForeignNode gitNode)
            {
                GitPullerNewDataCheckinData result;

                if (gitNode.IsReference)
                {
                    TreeNode existing = mReferencesRetriever.GetPlasticTreeNode(gitNode.Revision);
                    // A reference has no content in the package, so it must map to a revision
                    // pulled earlier. Otherwise the exception ends the whole pull.
                    if (existing == null || existing.RevInfo == null)
                        throw new Exception(string.Format(
                            "The git object {0} ('{1}') is neither in the git package nor pulled before",
                            gitNode.Revision, gitNode.Name));

                    // The content is read from where the downloader keeps that revision's data.
                    string diskPath = mPlasticDownloader.GetDataDiskPath(existing.RevInfo);
                    result = new GitPullerNewDataCheckinData(diskPath, existing.RevInfo.Size);
                    result.Type = existing.RevInfo.Type;
                }
                else
                {
                    GitFileData data = mGitPuller.GetFile(gitNode.Revision);
                    result = new GitPullerNewDataCheckinData(data.Path, data.Size);
                    // Symlinks keep their type; other files are typed by scanning their content.
                    result.Type = gitNode.IsSymlink ?
                        EnumRevisionType.enSymLink : GetFileType(data.Path);
                }

                result.ItemFSProtection = GetFsProtection(gitNode);
                return result;
            }

            TreeForeignNode GetWithContent(TreeForeignNode gitDir)
            {
                // Only an empty reference needs its content retrieved.
                if (!gitDir.IsReference || gitDir.ChildrenCount > 0)
                    return gitDir;

                TreeForeignNode result = mReferencesRetriever.GetGitDirectoryReferenceWithContent(gitDir);
                if (result == null)
                    throw new Exception(string.Format(
                        "The git tree {0} ('{1}') is neither in the git package nor pulled before",
                        gitDir.Revision, gitDir.Name));

                return result;
            }

            void RegisterPlasticTree(TreeNode node)
            {
                // A node without a revision cannot be looked up by id, so it is not registered.
                if (node.RevInfo == null)
                    return;

                PlasticTreesByRevId[node.RevInfo.Id] = node;
            }

            static RevisionInfo NewRevision(EnumRevisionType type, long size)
            {
                RevisionInfo result = new RevisionInfo();
                // -1 marks a revision that doesn't exist yet.
                result.Id = -1;
                result.Type = type;
                result.Size = size;
                return result;
            }

            /// <summary>
            /// The git file mode, written as plastic keeps it; -1 for a plain file.
            /// </summary>
            static int GetFsProtection(TreeForeignNode gitNode)
            {
                switch (gitNode.Type)
                {
                    case TreeForeignNode.Mode.ExecutableFile:
                        return EXECUTABLE_FILE_MODE;
                    case TreeForeignNode.Mode.NonExecutableGroupWritableFile:
                        return GROUP_WRITABLE_FILE_MODE;
                    default:
                        // Any other mode, such as a plain file, gets -1.
                        return -1;
                }
            }

            /// <summary>
            /// A file with a zero byte in its first 8000 bytes is binary, as git tells them apart.
            /// </summary>
            static EnumRevisionType GetFileType(string path)
            {
                byte[] buffer = new byte[8000];
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    // An empty file reads 0 bytes, finds no zero byte and counts as text.
                    int read = stream.Read(buffer, 0, buffer.Length);
                    for (int i = 0; i < read; i++)
                    {
                        if (buffer[i] == 0)
                            return EnumRevisionType.enBinaryFile;
                    }
                }

                return EnumRevisionType.enTextFile;
            }

            readonly IRevisionTranslator mRevisionTranslator;
            readonly IPlasticCachedDownloader mPlasticDownloader;
            readonly IGitCachedDataPuller mGitPuller;
            readonly GitReferencesTreeRetriever mReferencesRetriever;

            // 0100755 and 0100664 in octal.
            const int EXECUTABLE_FILE_MODE = 33261;
            const int GROUP_WRITABLE_FILE_MODE = 33204;
        }

        /// <summary>
        /// Applies a change tree to the parent's tree. Unchanged subtrees are shared with the
        /// parent's tree; changed nodes are new nodes whose revisions the checkin result updates.
        /// </summary>
        static class ServerTreeBuilder
        {
            internal static TreeNode Build(
                TreeNode baseNode,
                TreeChangedNode chgNode,
                Dictionary<long, TreeNode> plasticTreesByRevId)
            {
                // A change node without a revision, such as an added node after ResolveAddedNodes,
                // gets a new provisional revision taken from its check-in data.
                TreeNode result = new TreeNode(
                    chgNode.Name, chgNode.RevInfo ?? NewRevision(chgNode), chgNode.ItemFSProtection);

                List<string> names = new List<string>();
                Dictionary<string, TreeNode> children = new Dictionary<string, TreeNode>(StringComparer.Ordinal);

                // The base children keep their order, and new names are appended after them.
                if (baseNode != null && baseNode.HasChildren)
                {
                    foreach (TreeNode child in baseNode.Children)
                    {
                        names.Add(child.Name);
                        children[child.Name] = child;
                    }
                }

                if (chgNode.HasChildren)
                {
                    // All removals happen before any additions, so a name that is deleted and
                    // added again in the same directory is replaced, whatever the order of the
                    // change children.
                    foreach (TreeChangedNode chgChild in chgNode.Children)
                    {
                        if (chgChild.Deleted || chgChild.MovedSrc)
                            children.Remove(chgChild.Name);
                    }

                    foreach (TreeChangedNode chgChild in chgNode.Children)
                    {
                        if (chgChild.Deleted || chgChild.MovedSrc)
                            continue;

                        TreeNode baseChild = GetBaseChild(chgChild, children, plasticTreesByRevId);

                        // A name the base already had keeps its place, and a new name goes to the
                        // end. A name removed above and added again is listed a second time, but
                        // the output loop places it at its first listing and removes it, so the
                        // second listing is skipped.
                        if (!children.ContainsKey(chgChild.Name))
                            names.Add(chgChild.Name);

                        children[chgChild.Name] = Build(baseChild, chgChild, plasticTreesByRevId);
                    }
                }

                // Children that the change tree does not mention are the base tree's nodes as they
                // were.
                foreach (string name in names)
                {
                    TreeNode child;
                    if (!children.TryGetValue(name, out child))
                        continue;

                    result.AddChildWithoutChecks(child);
                    children.Remove(name);
                }

                return result;
            }

            static TreeNode GetBaseChild(
                TreeChangedNode chgChild,
                Dictionary<string, TreeNode> children,
                Dictionary<long, TreeNode> plasticTreesByRevId)
            {
                // An added node builds its whole subtree from the change tree.
                if (chgChild.Added)
                    return null;

                TreeNode result;
                // A Normal node continues the child of the same name in the base directory.
                if (chgChild.Normal && children.TryGetValue(chgChild.Name, out result))
                    return result;

                // Any other node, such as a copy or a move destination, takes the plastic subtree
                // registered under its revision. If none is found, the result is built from the
                // change node alone.
                if (chgChild.RevInfo != null &&
                    plasticTreesByRevId.TryGetValue(chgChild.RevInfo.Id, out result))
                    return result;

                return null;
            }

            static RevisionInfo NewRevision(TreeChangedNode chgNode)
            {
                RevisionInfo result = new RevisionInfo();
                result.Id = -1;
                if (chgNode.CheckinData != null)
                {
                    result.Type = chgNode.CheckinData.Type;
                    result.Size = chgNode.CheckinData.Size;
                }
                return result;
            }
        }

        /// <summary>
        /// Used by the differ for its warnings about xlinks and submodules.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Git");
    }
}
