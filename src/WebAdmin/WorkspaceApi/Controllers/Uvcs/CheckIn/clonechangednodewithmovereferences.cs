/*
 * Deep-copies a changed-node tree breadth-first and keeps move links valid in the copy. Clone
 * copies the root, then walks source and target directories in pairs, attaching each cloned child
 * without checks. Moved nodes are registered with a MovedReferencesBuilder as they are cloned.
 * References are resolved only after the whole tree exists, so both ends of every move are present
 * by then.
 */
namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.CheckIn
{
    using System.Collections.Generic;

    using Codice.CM.Common.Serialization;
    using Codice.CM.Common.Tree;

    static class CloneChangedNodeWithMoveReferences
    {
        internal static ChangedNode Clone(ChangedNode chgTree)
        {
            MovedReferencesBuilder movedRefsBuilder = new MovedReferencesBuilder();
            ChangedNode result = CloneNode(chgTree, movedRefsBuilder);

            if (!chgTree.HasChildren)
                return result;

            Queue<DirNodes> dirsToClone = new Queue<DirNodes>();
            dirsToClone.Enqueue(new DirNodes(chgTree, result));

            while (dirsToClone.Count > 0)
            {
                DirNodes dirNodes = dirsToClone.Dequeue();

                foreach (ChangedNode child in dirNodes.SourceNode.Children)
                {
                    ChangedNode clonedChild = CloneNode(child, movedRefsBuilder);
                    dirNodes.TargetNode.AddChildWithoutChecks(clonedChild);

                    if (!child.HasChildren)
                        continue;

                    dirsToClone.Enqueue(new DirNodes(child, clonedChild));
                }
            }

            movedRefsBuilder.ResolveMoveReferences();

            return result;
        }

        static ChangedNode CloneNode(ChangedNode node, MovedReferencesBuilder movedRefsBuilder)
        {
            // Copies name, revision, status, protection, checkout flag and xlink. CheckinData is a
            // shared reference, not a copy, and children are attached by Clone.
            var result = new ChangedNode(node.Name, node.RevInfo, node.Status);
            result.ItemFSProtection = node.ItemFSProtection;
            result.CheckedOut = node.CheckedOut;
            result.CheckinData = node.CheckinData;
            result.Xlink = node.Xlink;

            if (node.Moved)
                movedRefsBuilder.CheckChangedNode(result);

            return result;
        }

        /// <summary>
        /// Pairs a source directory with its clone while it waits in the queue.
        /// </summary>
        readonly struct DirNodes
        {
            internal readonly ChangedNode SourceNode;
            internal readonly ChangedNode TargetNode;

            internal DirNodes(Codice.CM.Common.Tree.ChangedNode sourceNode, Codice.CM.Common.Tree.ChangedNode targetNode)
            {
                this.SourceNode = sourceNode;
                this.TargetNode = targetNode;
            }
        }
    }
}
