using System;

using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    /// <summary>
    /// Gives the tree built for a pulled commit the revisions the checkin created, so it can be
    /// cached as the tree of the new changeset.
    /// </summary>
    public static class GitPlasticResultTreeUpdater
    {
        /// <summary>
        /// Every node of the generated tree that is at the same path in the checkin result takes
        /// the result's revision and protection. Nodes the result does not hold are left alone.
        /// </summary>
        public static void UpdateTreeWithCiResult(TreeNode generatedTree, TreeNode ciResultTree)
        {
            if (generatedTree == null || ciResultTree == null)
                return;

            if (ciResultTree.RevInfo != null)
                generatedTree.UpdateRevisionInfo(ciResultTree.RevInfo);

            generatedTree.ItemFSProtection = ciResultTree.ItemFSProtection;

            if (!generatedTree.HasChildren || !ciResultTree.HasChildren)
                return;

            foreach (TreeNode generatedChild in generatedTree.Children)
            {
                TreeNode ciChild = ciResultTree.GetChildByName(
                    generatedChild.Name, StringComparison.Ordinal);

                if (ciChild == null || ReferenceEquals(ciChild, generatedChild))
                    continue;

                UpdateTreeWithCiResult(generatedChild, ciChild);
            }
        }
    }
}
