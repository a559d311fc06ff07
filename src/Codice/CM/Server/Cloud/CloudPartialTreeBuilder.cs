/*
 * Builds a TreeNode tree, starting at a root revision, from the newly supplied revisions and child
 * items. It first indexes the child items by their directory revision id and the revisions by id.
 * It then walks breadth-first from the root and expands only directories whose revision is among
 * the new ones. A child whose revision is not new becomes the node returned by ICopiedCalculator
 * when the calculator reports it copied, and otherwise a ReferenceTreeNode that carries only the
 * revision id. Xlink children become XlinkTreeNode entries. The static Build is the entry point,
 * and each call uses a fresh instance holding that call's indexes.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

namespace Codice.CM.Server.Cloud
{
    public class CloudPartialTreeBuilder
    {
        /// <summary>
        /// This is consulted only for revisions missing from the new set: IsCopied is asked first,
        /// and GetCopied is called only when it returns true.
        /// </summary>
        public interface ICopiedCalculator
        {
            bool IsCopied(long revId);
            TreeNode GetCopied(ChildItem childItem);
        }

        public static TreeNode Build(
            long rootRevId,
            List<ChildItem> newChildren,
            List<RevisionInfo> newRevs,
            ICopiedCalculator copiedCalculator)
        {
            CloudPartialTreeBuilder builder = new CloudPartialTreeBuilder();
            // The indexes and the calculator must be in place before the instance Build runs,
            // because it reads both.
            builder.InitializeIndexes(newChildren, newRevs);
            builder.mCopiedCalculator = copiedCalculator;
            return builder.Build(rootRevId);
        }

        TreeNode Build(long rootRevId)
        {
            RevisionInfo rootRevision = GetNewRevision(rootRevId);
            
            if (rootRevision == null)
            {
                // For a root that is not new, a ChildItem is made with an empty name and -1 in its
                // other numeric slots, so the calculator can build the copied root.
                if (mCopiedCalculator.IsCopied(rootRevId))
                    return mCopiedCalculator.GetCopied(
                        new ChildItem(string.Empty, -1, rootRevId, -1));

                // A root that is neither new nor copied is assumed to be a directory.
                return new ReferenceTreeNode(
                    string.Empty, rootRevId, EnumRevisionType.enDirectory);
            }

            TreeNode node = new TreeNode(string.Empty, rootRevision);

            // The queue gives breadth-first order: every child of a directory is attached before
            // any grandchild is visited.
            Queue<TreeNode> pendingDirs = new Queue<TreeNode>();
            pendingDirs.Enqueue(node);

            while (pendingDirs.Count > 0)
            {
                TreeNode currentDir = pendingDirs.Dequeue();

                List<ChildItem> children = GetChildren(currentDir.RevInfo.Id);

                // A new directory that has no new child items stays an empty node.
                if (children == null)
                    continue;

                foreach (ChildItem child in children)
                {
                    bool bNeedsChildrenProcessing;
                    TreeNode childNode = ProcessChild(child, out bNeedsChildrenProcessing);

                    // Children are attached without checks, in the order they appeared in the
                    // input list.
                    currentDir.AddChildWithoutChecks(childNode);

                    if (bNeedsChildrenProcessing)
                        pendingDirs.Enqueue(childNode);
                }
            }

            return node;
        }

        TreeNode ProcessChild(ChildItem child, out bool bNeedsChildrenProcessing)
        {
            bNeedsChildrenProcessing = false;

            // The xlink test runs before the revision lookup, so an xlink child is never expanded;
            // its inner node has no revision info.
            if (ChildXlink.IsChildXlinkInfo(child))
            {
                return new XlinkTreeNode(
                    new TreeNode(child.Name, null, child.ItemFSProtection),
                    ChildXlink.GetXlink(child));
            }
                
            RevisionInfo childRevInfo = GetNewRevision(child.FileRevisionId);

            if (childRevInfo != null)
            {
                // Only new directory revisions are queued, so copied or referenced subtrees are
                // never walked.
                bNeedsChildrenProcessing = childRevInfo.Type == EnumRevisionType.enDirectory;
                return new TreeNode(child.Name, childRevInfo, child.ItemFSProtection);
            }

            if (mCopiedCalculator.IsCopied(child.FileRevisionId))
                return mCopiedCalculator.GetCopied(child);

            // The type is inferred from IsDirectory alone, so every non-directory reference is
            // marked enTextFile.
            return new ReferenceTreeNode(
                child.Name,
                child.FileRevisionId,
                child.ItemFSProtection,
                child.IsDirectory ? EnumRevisionType.enDirectory : EnumRevisionType.enTextFile);
        }

        RevisionInfo GetNewRevision(long revId)
        {
            RevisionInfo result;

            if (!mRevisions.TryGetValue(revId, out result))
                return null;

            return result;
        }

        List<ChildItem> GetChildren(long revId)
        {
            List<ChildItem> result;

            if (!mChildren.TryGetValue(revId, out result))
                return null;

            return result;
        }

        void InitializeIndexes(
            List<ChildItem> newChildren,
            List<RevisionInfo> newRevs)
        {
            mChildren = IndexChildren(newChildren);
            mRevisions = IndexRevisions(newRevs);
        }

        Dictionary<long, RevisionInfo> IndexRevisions(List<RevisionInfo> newRevs)
        {
            Dictionary<long, RevisionInfo> result = new Dictionary<long, RevisionInfo>();

            // A null list gives an empty index, so every lookup misses and the tree falls back to
            // copied or reference nodes.
            if (newRevs == null)
                return result;

            foreach (RevisionInfo revInfo in newRevs)
            {
                // Dictionary.Add throws ArgumentException if two revisions share an Id.
                result.Add(revInfo.Id, revInfo);
            }

            return result;
        }

        Dictionary<long, List<ChildItem>> IndexChildren(List<ChildItem> newChildren)
        {
            Dictionary<long, List<ChildItem>> result = new Dictionary<long, List<ChildItem>>();

            if (newChildren == null)
                return result;

            foreach (ChildItem child in newChildren)
            {
                List<ChildItem> children;

                // The grouping keeps input order within each directory, and that order is the
                // order in which Build attaches the children.
                if (!result.TryGetValue(child.DirectoryRevisionId, out children))
                {
                    children = new List<ChildItem>();
                    result[child.DirectoryRevisionId] = children;
                }

                children.Add(child);
            }

            return result;
        }

        Dictionary<long, List<ChildItem>> mChildren;
        Dictionary<long, RevisionInfo> mRevisions;

        ICopiedCalculator mCopiedCalculator;
    }
}
