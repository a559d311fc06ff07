/*
 * Matches a server directory's children to changed nodes by item id; each child is handed out at
 * most once, and whatever is left was not matched.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;


namespace Codice.CM.Server.Checkin
{
    internal class CheckinServerChildrenMatcher
    {
        /// <summary>
        /// Keyed by ItemId. Build uses Add, so two server children with the same item id throw.
        /// </summary>
        Dictionary<object, TreeNode> mChildrenByItem = new Dictionary<object, TreeNode>();

        CheckinServerChildrenMatcher()
        {
        }

        internal static CheckinServerChildrenMatcher Build(TreeNode serverNode)
        {
            CheckinServerChildrenMatcher matcher = new CheckinServerChildrenMatcher();

            if (serverNode == null ||
                !serverNode.HasChildren)
            {
                return matcher;
            }

            foreach (TreeNode child in serverNode.Children)
            {
                matcher.mChildrenByItem.Add(child.ItemId, child);
            }

            return matcher;
        }

        /// <summary>
        /// Removing the match on lookup means a second request for the same item returns null.
        /// </summary>
        internal TreeNode GetAndRemoveChildForChanged(ChangedNode chgNode)
        {
            TreeNode serverChild;

            if (!mChildrenByItem.TryGetValue(chgNode.ItemId, out serverChild))
                return null;

            mChildrenByItem.Remove(chgNode.ItemId);

            return serverChild;
        }

        internal void RemovedChildForChanged(ChangedNode chgNode)
        {
            mChildrenByItem.Remove(chgNode.ItemId);
        }

        /// <summary>
        /// Returns a live view of the children that are still unmatched, so later removals change
        /// it.
        /// </summary>
        internal System.Collections.Generic.ICollection<TreeNode> GetNodeChangedChildren()
        {
            return mChildrenByItem.Values;
        }
    }
}
