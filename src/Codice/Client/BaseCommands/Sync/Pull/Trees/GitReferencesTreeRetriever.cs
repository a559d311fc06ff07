using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    /// <summary>
    /// Gives content to a git directory that came as a bare reference (a tree id without
    /// children): the git tree id is translated to the plastic revision it was pulled as, and
    /// that revision's stored tree is read back as git nodes, one level deep. Directories among
    /// the children are references again, to be given content the same way when they are
    /// reached. Children without a git revision mapped, and xlinks (submodules), are left out.
    /// </summary>
    public class GitReferencesTreeRetriever
    {
        public GitReferencesTreeRetriever(
            IRevisionTranslator revisionTranslator,
            IRevisionTreeRetriever revisionTreeRetriever,
            GitXlinkTranslator xlinkTranslator)
        {
            mRevisionTranslator = revisionTranslator;
            mRevisionTreeRetriever = revisionTreeRetriever;
            // xlinkTranslator would give the submodule entries, which are not given yet
        }

        /// <summary>
        /// Null when the reference's git tree was never pulled into plastic, or its tree is not
        /// stored. A node that is not a reference, or already has children, is returned as it is.
        /// </summary>
        public TreeForeignNode GetGitDirectoryReferenceWithContent(TreeForeignNode reference)
        {
            if (reference == null)
                return null;

            if (!reference.IsReference || reference.ChildrenCount > 0)
                return reference;

            long revId = mRevisionTranslator.GetRevisionId(reference.Revision);

            if (revId == -1)
                return null;

            TreeNode plasticTree = mRevisionTreeRetriever.GetTreeNode(revId);

            if (plasticTree == null)
                return null;

            TreeForeignNode result = new TreeForeignNode(
                reference.Revision, reference.Name, reference.Type, false);

            if (!plasticTree.HasChildren)
                return result;

            foreach (TreeNode child in plasticTree.Children)
            {
                TreeForeignNode foreignChild = BuildReferenceChild(child);

                if (foreignChild == null)
                    continue;

                result.AddChild(foreignChild);
            }

            result.SortChildren();
            return result;
        }

        /// <summary>
        /// The plastic tree of the revision a git object was pulled into; null when the object
        /// was never pulled or its tree is not stored.
        /// </summary>
        public TreeNode GetPlasticTreeNode(string gitRevision)
        {
            long revId = mRevisionTranslator.GetRevisionId(gitRevision);

            if (revId == -1)
                return null;

            return mRevisionTreeRetriever.GetTreeNode(revId);
        }

        TreeForeignNode BuildReferenceChild(TreeNode child)
        {
            if (XlinkTreeNode.IsXlinkNode(child))
                return null;

            long childRevId = ReferenceTreeNode.IsReference(child) ?
                ReferenceTreeNode.GetRevisionId(child) :
                (child.RevInfo == null ? -1 : child.RevInfo.Id);

            if (childRevId == -1)
                return null;

            string gitRevision = mRevisionTranslator.GetForeignRevision(childRevId);

            if (string.IsNullOrEmpty(gitRevision))
                return null;

            TreeForeignNode.Mode mode = ForeignTreeBuilder.GetForeignMode(child);

            return new TreeForeignNode(
                gitRevision, child.Name, mode, mode == TreeForeignNode.Mode.Directory);
        }

        readonly IRevisionTranslator mRevisionTranslator;
        readonly IRevisionTreeRetriever mRevisionTreeRetriever;
    }
}
