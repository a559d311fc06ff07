/*
 * Converts a changeset tree into a tree of foreign nodes for Git export. BuildForeignTree handles
 * the zero-changeset root on its own path. For other trees it records references and symlink paths
 * with WalkPartialTree, then DoBuildForeignTree rebuilds the tree depth-first, fetching file
 * contents to disk through the downloader. Reference nodes, and revisions this builder has already
 * handled, become nodes that carry the stored foreign revision instead of content. The
 * processed-revision cache lasts for the builder's lifetime, except in Git server mode, and
 * Symlinks only has a value after BuildForeignTree has run.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Client.BaseCommands.Import;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class ForeignTreeBuilder
    {
        /// <summary>
        /// Set by each BuildForeignTree call that does not take the zero-changeset path; holds the
        /// disk paths of files whose mode is Symlink.
        /// </summary>
        public List<string> Symlinks { get { return mSymlinks; } }

        public interface IFileDownloader
        {
            string GetDiskFile(RevisionInfo revInfo);
        }

        /// <summary>
        /// Uses no revision storage or downloader, a zero-root revision of -1 and the repository
        /// name "testing".
        /// </summary>
        public static ForeignTreeBuilder BuildForTesting(
            GitXlinkTranslator xlinkTranslator)
        {
            return new ForeignTreeBuilder(null, xlinkTranslator, null,
                -1, "testing");
        }

        public static ForeignTreeBuilder BuildForGitSync(
            GitRevisionStorage readonlyRevisionStorage,
            GitXlinkTranslator xlinkTranslator,
            IFileDownloader downloader,
            long zeroRootRev,
            string repName)
        {
            return new ForeignTreeBuilder(
                readonlyRevisionStorage, xlinkTranslator, downloader, zeroRootRev, repName);
        }

        public static ForeignTreeBuilder BuildForGitServer(
            GitRevisionStorage readonlyRevisionStorage,
            GitXlinkTranslator xlinkTranslator,
            IFileDownloader downloader,
            long zeroRootRev,
            string repName)
        {
            ForeignTreeBuilder result = new ForeignTreeBuilder(
                readonlyRevisionStorage, xlinkTranslator, downloader, zeroRootRev, repName);
            // Turns off the processed-revision cache, so only nodes that are references in the
            // tree itself are emitted as references.
            result.mbGitServerMode = true;
            return result;
        }

        ForeignTreeBuilder(
            GitRevisionStorage readonlyRevisionStorage,
            GitXlinkTranslator xlinkTranslator,
            IFileDownloader downloader,
            long zeroRootRev,
            string repName)
        {
            mReadonlyRevisionStorage = readonlyRevisionStorage;
            mXlinkTranslator = xlinkTranslator;
            mDownloader = downloader;
            mZeroRootRev = zeroRootRev;
            mRepName = repName;
        }

        public TreeForeignNode BuildForeignTree(TreeNode tree)
        {
            if (IsZeroCsetTree(tree))
                return BuildForeignTreeForZeroCset(tree);

            PartialTreeWalkSummary summary = new PartialTreeWalkSummary();
            WalkPartialTree(tree, summary);
            // The list is shared by reference, so DoBuildForeignTree fills it after this
            // assignment. The zero-changeset path above returns before this line and leaves the
            // previous value in place.
            mSymlinks = summary.SymlinkList;

            return DoBuildForeignTree(tree, summary);
        }

        /// <summary>
        /// Recursive pre-pass that records the revision id of each reference node; it does not
        /// descend below references or into files.
        /// </summary>
        void WalkPartialTree(TreeNode node, PartialTreeWalkSummary summary)
        {
            if (ReferenceTreeNode.IsReference(node))
            {
                summary.References.Add(ReferenceTreeNode.GetRevisionId(node));
                return;
            }

            if (!node.IsDirectory() || !node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                WalkPartialTree(child, summary);
            }
        }

        TreeForeignNode DoBuildForeignTree(TreeNode tree, PartialTreeWalkSummary summary)
        {
            // Two stacks kept in lockstep replace recursion: each popped tree node pairs with the
            // foreign node that its children are added to.
            Stack<TreeNode> processQueue = new Stack<TreeNode>();
            Stack<TreeForeignNode> foreignParents = new Stack<TreeForeignNode>();

            TreeForeignNode foreignTree = BuildForeignNode(tree, summary);

            if (ReferenceTreeNode.IsReference(tree) || !tree.HasChildren)
                return foreignTree;

            processQueue.Push(tree);
            foreignParents.Push(foreignTree);

            while (processQueue.Count > 0)
            {
                TreeNode node = processQueue.Pop();
                TreeForeignNode foreignNode = foreignParents.Pop();

                foreach (TreeNode curChild in node.Children)
                {
                    TreeForeignNode childForeignNode;

                    if (XlinkTreeNode.IsXlinkNode(curChild))
                    {
                        // Xlinks are translated with the root tree's changeset, not the child's.
                        // When the result is null, for example with no translator, the xlink is
                        // left out.
                        childForeignNode = BuildForeignXlinkNode(curChild, tree.RevInfo.Changeset);

                        if (childForeignNode != null)
                            foreignNode.AddChild(childForeignNode);

                        continue;
                    }

                    childForeignNode = BuildForeignNode(curChild, summary);

                    if (childForeignNode == null)
                        continue;

                    foreignNode.AddChild(childForeignNode);

                    // Content below a reference is not walked again, and nodes without children
                    // have nothing to push.
                    if (childForeignNode.IsReference || !curChild.HasChildren)
                        continue;

                    processQueue.Push(curChild);
                    foreignParents.Push(childForeignNode);
                }
            }

            return foreignTree;
        }

        TreeForeignXlink BuildForeignXlinkNode(
            TreeNode targetChild, long cset)
        {
            if (mXlinkTranslator == null)
                return null;

            return mXlinkTranslator.GetForeignXlinkNode(
                XlinkTreeNode.GetXlink(targetChild), mRepName, cset);
        }

        /// <summary>
        /// A reference node, or a revision seen earlier, gets the stored foreign revision and the
        /// last flag set to true, and a reference also marks its revision as processed. Any other
        /// revision is marked processed first: a file is fetched to disk and wrapped in a blob, and
        /// a directory gets no revision.
        /// </summary>
        TreeForeignNode BuildForeignNode(TreeNode node, PartialTreeWalkSummary summary)
        {
            if (ReferenceTreeNode.IsReference(node))
            {
                var referenceRevId = ReferenceTreeNode.GetRevisionId(node);

                string foreignRev = mReadonlyRevisionStorage.GetForeignRevision(referenceRevId);
                SetAsAlreadyProcessed(referenceRevId);

                return new TreeForeignNode(
                    foreignRev, node.Name, GetForeignMode(node), true);
            }

            // Example: if two paths share revision 42, the first is fetched to disk and the second
            // is built from the stored foreign revision for 42 without fetching.
            if (IsAlreadyProcessed(node.RevInfo.Id))
            {
                string foreignRev = mReadonlyRevisionStorage.GetForeignRevision(node.RevInfo.Id);
                return new TreeForeignNode(
                    foreignRev, node.Name, GetForeignMode(node), true);
            }

            SetAsAlreadyProcessed(node.RevInfo.Id);

            TreeForeignNode.Mode foreignNodeMode = GetForeignMode(node);

            if (!node.IsDirectory())
            {
                string filePath = mDownloader.GetDiskFile(node.RevInfo);

                // Symlink paths are collected in the summary and exposed through Symlinks.
                if (foreignNodeMode == TreeForeignNode.Mode.Symlink)
                    summary.SymlinkList.Add(filePath);

                return new TreeForeignBlob(node.Name, foreignNodeMode, filePath);
            }

            return new TreeForeignNode(
                null, node.Name, foreignNodeMode, false);
        }

        /// <summary>
        /// The checks run in priority order and the first match wins. A symlink type beats any
        /// protection bit, and a file that is both executable and group-writable maps to
        /// ExecutableFile.
        /// </summary>
        internal static TreeForeignNode.Mode GetForeignMode(TreeNode node)
        {
            if (node.IsDirectory())
                return TreeForeignNode.Mode.Directory;

            // Reference nodes take their type from the reference data rather than from RevInfo.
            EnumRevisionType revType = ReferenceTreeNode.IsReference(node) ?
                ReferenceTreeNode.GetRevisionType(node) : node.RevInfo.Type;

            if (revType == EnumRevisionType.enSymLink)
                return TreeForeignNode.Mode.Symlink;

            if (FSProtectionConverter.IsExecutable(node.ItemFSProtection))
                return TreeForeignNode.Mode.ExecutableFile;

            if (FSProtectionConverter.IsGroupWritable(node.ItemFSProtection))
                return TreeForeignNode.Mode.NonExecutableGroupWritableFile;

            if (FSProtectionConverter.IsLink(node.ItemFSProtection))
                return TreeForeignNode.Mode.Link;

            return TreeForeignNode.Mode.NonExecutableFile;
        }

        bool IsZeroCsetTree(TreeNode tree)
        {
            // A reference root is compared by its referenced revision id; only a match with
            // mZeroRootRev takes the special path.
            long currentRev = ReferenceTreeNode.IsReference(tree) ?
                ReferenceTreeNode.GetRevisionId(tree) : tree.RevInfo.Id;

            return currentRev == mZeroRootRev;
        }

        /// <summary>
        /// The zero-changeset root is a directory with an empty name. It is emitted as a reference
        /// only when it is a reference or already processed and storage holds a non-empty foreign
        /// revision for it. Otherwise it is marked processed and returned as a new directory with
        /// no revision.
        /// </summary>
        TreeForeignNode BuildForeignTreeForZeroCset(TreeNode tree)
        {
            string foreignRev = mReadonlyRevisionStorage.GetForeignRevision(mZeroRootRev);

            string nodeName = string.Empty;
            TreeForeignNode.Mode mode = TreeForeignNode.Mode.Directory;

            bool bIsAlreadyMapped = ReferenceTreeNode.IsReference(tree)
                || IsAlreadyProcessed(mZeroRootRev);

            if (bIsAlreadyMapped && !ForeignRevision.IsNullOrEmpty(foreignRev))
                return new TreeForeignNode(foreignRev, nodeName, mode, true);

            SetAsAlreadyProcessed(mZeroRootRev);

            return new TreeForeignNode(
                null, nodeName, mode, false);
        }

        /// <summary>
        /// In Git server mode nothing counts as processed and nothing is recorded, so the cache
        /// stays empty.
        /// </summary>
        bool IsAlreadyProcessed(long revId)
        {
            if (mbGitServerMode)
                return false;

            return mRevsCache.ContainsKey(revId);
        }

        void SetAsAlreadyProcessed(long revId)
        {
            if (mbGitServerMode)
                return;

            mRevsCache[revId] = null;
        }

        /// <summary>
        /// Used as a set of processed revision ids; every stored value is null.
        /// </summary>
        Dictionary<long, object> mRevsCache = new Dictionary<long, object>();

        GitXlinkTranslator mXlinkTranslator;

        IFileDownloader mDownloader;

        GitRevisionStorage mReadonlyRevisionStorage;

        List<string> mSymlinks;

        long mZeroRootRev;
        string mRepName;

        bool mbGitServerMode;

        class PartialTreeWalkSummary
        {
            internal List<long> References = new List<long>();
            internal List<string> SymlinkList = new List<string>();
        }
    }
}
