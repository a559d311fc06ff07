using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    /// <summary>
    /// Turns the plain added and deleted nodes of a change tree into moved, copied and replaced
    /// ones once a matcher pairs them. The nodes are changed in place, so the matchers' lists and
    /// the git revision of each node stay valid.
    /// </summary>
    public class PlasticNodeConverter
    {
        internal PlasticNodeConverter(
            IRevisionTranslator revisionTranslator,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            mRevisionTranslator = revisionTranslator;
            mGitRevisionByChgNode = gitRevisionByChgNode;
        }

        /// <summary>
        /// The deleted node becomes the source of the move and the added one its destination: the
        /// destination takes the deleted item's revision, and the deleted node's children go
        /// under it, still deleted, so the content can be paired by path. The content is checked
        /// in again only when the git revision differs from the moved item's.
        /// </summary>
        public TreeChangedNode ConvertDeletedPlusAddedToMoved(
            TreeChangedNode deleted, TreeChangedNode added)
        {
            return ConvertToMoved(deleted, added);
        }

        public TreeChangedNode ConvertDeletedPlusCopiedToMoved(
            TreeChangedNode deleted, TreeChangedNode copied)
        {
            return ConvertToMoved(deleted, copied);
        }

        /// <summary>
        /// A move between the same parent and name is no move: the destination stays as a plain
        /// node and the source is taken out of the tree.
        /// </summary>
        public void ConvertMovedToNormal(TreeChangedNode movedDst)
        {
            TreeChangedNode movedSrc = (TreeChangedNode)movedDst.GetMoveReference();

            if (movedSrc != null && movedSrc.Parent != null)
                movedSrc.Parent.RemoveChildByReference(movedSrc);

            movedDst.Status = TreeNodeStatus.Normal;
            movedDst.SetMoveReference(null);
        }

        /// <summary>
        /// The added node takes an existing revision of a merge source; its content only goes in
        /// again when the git revision is another one.
        /// </summary>
        public void ConvertAddedToCopied(
            TreeChangedNode added, string gitRevision, RevisionInfo revInfo)
        {
            added.UpdateRevisionInfo(revInfo);
            added.Status = TreeNodeStatus.Copied;

            if (IsSameGitRevision(gitRevision, revInfo))
            {
                added.CheckinData = null;
                added.CheckedOut = false;
                return;
            }

            added.CheckedOut = true;
        }

        /// <summary>
        /// A changed file whose new content is a merge source's revision takes that revision.
        /// </summary>
        public void ConvertChangedToReplaced(TreeChangedNode changed, RevisionInfo revInfo)
        {
            changed.SetAsReplaced(changed.RevInfo);
            changed.UpdateRevisionInfo(revInfo);
            changed.Status = TreeNodeStatus.Copied;
            changed.CheckinData = null;
            changed.CheckedOut = false;
        }

        public void ConvertAddedXlinkToCopiedXlink(TreeChangedNode added, Xlink xlink)
        {
            added.Xlink = xlink;
            added.Status = TreeNodeStatus.Copied;
        }

        TreeChangedNode ConvertToMoved(TreeChangedNode src, TreeChangedNode dst)
        {
            string gitRevision;
            mGitRevisionByChgNode.TryGetValue(dst, out gitRevision);

            RevisionInfo movedRevInfo = src.RevInfo;

            dst.UpdateRevisionInfo(movedRevInfo);
            dst.Status = TreeNodeStatus.MovedDst;
            dst.ItemFSProtection = dst.CheckinData != null ?
                dst.CheckinData.ItemFSProtection : src.ItemFSProtection;

            if (movedRevInfo.Type == EnumRevisionType.enDirectory ||
                IsSameGitRevision(gitRevision, movedRevInfo))
            {
                dst.CheckinData = null;
                dst.CheckedOut = false;
            }
            else
            {
                dst.CheckedOut = true;
            }

            if (src.HasChildren)
            {
                foreach (TreeNode child in src.GetChildrenCopy())
                {
                    src.RemoveChildByReference(child);
                    dst.AddChildWithoutChecks(child);
                }
            }

            src.Status = TreeNodeStatus.MovedSrc;
            src.CheckinData = null;
            src.CheckedOut = false;

            src.SetMoveReference(dst);
            dst.SetMoveReference(src);

            return dst;
        }

        bool IsSameGitRevision(string gitRevision, RevisionInfo revInfo)
        {
            if (string.IsNullOrEmpty(gitRevision) || revInfo == null)
                return false;

            return gitRevision == mRevisionTranslator.GetForeignRevision(revInfo.Id);
        }

        readonly IRevisionTranslator mRevisionTranslator;
        readonly Dictionary<TreeChangedNode, string> mGitRevisionByChgNode;
    }
}
