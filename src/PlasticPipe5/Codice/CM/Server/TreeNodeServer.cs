/*
 * Subclasses TreeNode only to reach its protected static child-editing helpers and republish them
 * as public static methods, so code outside the hierarchy can set or replace a node's children;
 * each method forwards its arguments unchanged.
 */
using System.Collections;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Diff;
using PlasticPipe5.Codice.CM.Common.Nodes;
using PlasticPipe5.Codice.CM.Common.Tree;

namespace PlasticPipe5.Codice.CM.Server
{
    public class TreeNodeServer : TreeNode
    {
        private TreeNodeServer(string name, RevisionInfo revInfo)
            : base(name, revInfo)
        {
        }

        /// <summary>
        /// bCloneList is passed straight through, so whether node's children are copied is decided
        /// by ProtectedSetChildren.
        /// </summary>
        public static void SetChildren(TreeNode instance, TreeNode node, bool bCloneList)
        {
            ProtectedSetChildren(instance, node, bCloneList);
        }

        public static void ReplaceChildByItemId(TreeNode instance, TreeNode newNode, object itemId)
        {
            ProtectedReplaceChildByItemId(instance, newNode, itemId);
        }

        public static void ReplaceChildByReference(TreeNode instance, TreeNode newChild, TreeNode oldChild)
        {
            ProtectedReplaceChildByReference(instance, newChild, oldChild);
        }

        /// <summary>
        /// The as cast yields null, not an exception, when Children is not an ArrayList.
        /// </summary>
        public static ArrayList GetRawChildrenList(TreeNode node)
        {
            return node.Children as ArrayList;
        }
    }
}
