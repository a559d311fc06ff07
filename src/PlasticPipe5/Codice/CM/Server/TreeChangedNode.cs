/*
 * Server-side tree nodes for changed items, with a moved variant that pairs the source and
 * destination halves of a move. Each half can then reach the server tree node stored on the other
 * half. The factory gives the deserializer a plain or a moved node, depending on which creation
 * method it calls. SetMoveReference must pair two moved nodes before the paired getters return
 * anything other than this node or null.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Tree;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.Codice.CM.Server
{
    [Serializable]
    [System.Diagnostics.DebuggerDisplay("Name={Name}, Status={Status}, CO={CheckedOut}, ItemId={ItemId}")]
    public class TreeChangedNode : ChangedNode
    {
        public TreeChangedNode(string name, RevisionInfo revInfo, TreeNodeStatus status)
            : base(name, revInfo, status)
        {
        }

        /// <summary>
        /// Plain nodes process themselves. Moved nodes override this to return their paired node.
        /// </summary>
        public virtual TreeChangedNode GetNodeToProcess()
        {
            return this;
        }
    }

    [Serializable]
    public class TreeMovedNode : TreeChangedNode, 
        MovedReferencesBuilder.IMovedNode
    {
        public TreeMovedNode(string name, RevisionInfo revInfo, TreeNodeStatus status)
            : base(name, revInfo, status)
        {
        }

        /// <summary>
        /// The loaded node is always stored on the source half, so either half can set it. With no
        /// source (status is not MovedSrc and no reference is set yet) the call does nothing.
        /// </summary>
        public void SetLoadedNode(TreeNode loadedNode)
        {
            TreeMovedNode src = GetSource();

            if (src == null)
                return;

            src.mServerNode = loadedNode;
        }

        public TreeNode GetLoadedNode()
        {
            TreeMovedNode src = GetSource();

            if (src == null)
                return null;

            return src.mServerNode;
        }

        /// <summary>
        /// The result node is stored on the destination half. This needs a destination: either this
        /// node has status MovedDst or a reference has been set.
        /// </summary>
        public void SetResultNode(TreeNode resultNode)
        {
            GetDestination().mServerNode = resultNode;
        }

        public TreeNode GetResultNode()
        {
            return GetDestination().mServerNode;
        }

        /// <summary>
        /// A reference that is not a TreeMovedNode is stored as null, which clears the pairing.
        /// </summary>
        public void SetMoveReference(MovedReferencesBuilder.IMovedNode reference)
        {
            mMoveReference = reference as TreeMovedNode;
        }

        /// <summary>
        /// Example: a node with status MovedSrc returns itself. Any other status returns the paired
        /// node, or null before pairing.
        /// </summary>
        public TreeMovedNode GetSource()
        {
            if (Status == TreeNodeStatus.MovedSrc)
                return this;

            return mMoveReference;
        }

        public TreeMovedNode GetDestination()
        {
            if (Status == TreeNodeStatus.MovedDst)
                return this;

            return mMoveReference;
        }

        public override TreeChangedNode GetNodeToProcess()
        {
            return mMoveReference;
        }

        /// <summary>
        /// Only the source half's copy holds the loaded node, and only the destination half's copy
        /// holds the result node.
        /// </summary>
        TreeNode mServerNode;
        TreeMovedNode mMoveReference;
    }

    public class ServerTreeNodeCreator : 
        SerializedTreeChangedNode.ITreeChangedNodeCreator
    {
        public ChangedNode CreateTreeChangedNode(string name, RevisionInfo revInfo, TreeNodeStatus status)
        {
            return new TreeChangedNode(name, revInfo, status);
        }

        public ChangedNode CreateTreeMovedNode(string name, RevisionInfo revInfo, TreeNodeStatus status)
        {
            return new TreeMovedNode(name, revInfo, status);
        }
    }
}
