/*
 * Walks a changed tree breadth first and registers every moved descendant with a
 * MovedReferencesBuilder, then resolves the move references in one step.
 */
using System.Collections.Generic;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree
{
    static class FillMoveReferences
    {
        internal static void Fill(ChangedNode chgTree)
        {
            // A null tree, or one without children, has no moves to link.
            if (chgTree == null || !chgTree.HasChildren)
                return;

            MovedReferencesBuilder movedRefBuilder =
                new MovedReferencesBuilder();

            Queue<ChangedNode> pendingToTraverse =
                new Queue<ChangedNode>();

            pendingToTraverse.Enqueue(chgTree);

            while (pendingToTraverse.Count > 0)
            {
                ChangedNode currentLevel = pendingToTraverse.Dequeue();

                foreach (ChangedNode child in currentLevel.Children)
                {
                    if (child.Moved)
                        movedRefBuilder.CheckChangedNode(child);

                    if (child.HasChildren)
                        pendingToTraverse.Enqueue(child);
                }
            }

            // Runs only after the whole traversal, so every moved node has been registered before
            // any reference is resolved.
            movedRefBuilder.ResolveMoveReferences();
        }
    }
}
