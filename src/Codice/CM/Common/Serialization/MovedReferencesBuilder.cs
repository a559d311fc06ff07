/*
 * Links the two ends of each move in a changed-node tree that is being deserialized.
 * CheckChangedNode is called as each node is read and records move sources and destinations by
 * item id. ResolveMoveReferences runs once after the whole tree has been read.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Serialization
{
    public class MovedReferencesBuilder
    {
        public void CheckChangedNode(ChangedNode node)
        {
            if (!node.Moved)
                return;

            if (node.MovedSrc)
                mMovedSrcNodes[node.RevInfo.ItemId] = node;

            if (node.MovedDst)
                mMovedDstNodes[node.RevInfo.ItemId] = node;
        }

        public void ResolveMoveReferences()
        {
            foreach (KeyValuePair<long, ChangedNode> kvp in mMovedSrcNodes)
            {
                ChangedNode srcNode, dstNode;
                if (!mMovedSrcNodes.TryGetValue(kvp.Key, out srcNode))
                    continue;
                if (!mMovedDstNodes.TryGetValue(kvp.Key, out dstNode))
                    continue;

                // The link goes both ways, so each end can reach the other; an item id with only
                // one recorded end stays unlinked.
                srcNode.SetMoveReference(dstNode);
                dstNode.SetMoveReference(srcNode);
            }
        }

        readonly Dictionary<long, ChangedNode> mMovedSrcNodes
            = new Dictionary<long, ChangedNode>();

        readonly Dictionary<long, ChangedNode> mMovedDstNodes
            = new Dictionary<long, ChangedNode>();
    }
}
