using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Checkin
{
    internal static class CheckinNameInUseChecker
    {
        /// <summary>
        /// Only added, copied or moved-in children can bring in a name that clashes; a directory
        /// with no changed children is skipped.
        /// </summary>
        internal static bool IsNameInUseCheckNeeded(ChangedNode chgNode)
        {
            //Checks are only needed when there are changes on the children
            //inside a directory (moved, recovered, added or copied).
            if (!chgNode.HasChildren)
                return false;

            foreach (ChangedNode chgChild in chgNode.Children)
            {
                if (chgChild.Added || chgChild.Copied || chgChild.MovedDst)
                    return true;
            }

            return false;
        }

        internal static void CheckNameInUse(
            TreeNode resultNode,
            List<ChildItem> notChangedChildren)
        {
            // Used as a set, so the values stay null. The default string comparer is ordinal, so
            // names that differ only in case do not clash.
            Dictionary<string, object> namesInUse = new Dictionary<string, object>();

            //first we need to check the not changed, whose children are already
            //on the resulting tree
            foreach (ChildItem notChangedChild in notChangedChildren)
            {
                CheckNameInUse(
                    resultNode.Name,
                    notChangedChild.Name,
                    namesInUse);
            }

            //then we need to check the children created as a result
            //of the checkin, we know that they are neither added
            //not modified (only replaced/removed/copied/moved)
            //(the children of a directory are processed AFTER the parent, so the 
            // notChangedChildren does not contain the previously created children)
            if (!resultNode.HasChildren)
                return;

            // Each child of the result node is also checked against its siblings, not only against
            // the unchanged children.
            foreach (TreeNode childNode in resultNode.Children)
            {
                CheckNameInUse(
                    resultNode.Name,
                    childNode.Name,
                    namesInUse);
            }
        }

        static void CheckNameInUse(
            string parentName,
            string childName,
            Dictionary<string, object> namesInUse)
        {
            if (namesInUse.ContainsKey(childName))
            {
                // The check stops at the first repeated name and reports both the child name and
                // the parent name.
                throw new CmException(
                    "TREE_CANT_ADD_DUPLICATED_NAME",
                    childName,
                    parentName);
            }

            namesInUse.Add(childName, null);
        }
    }
}
